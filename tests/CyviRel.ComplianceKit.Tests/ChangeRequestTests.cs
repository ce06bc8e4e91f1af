using System;
using System.Linq;
using CyviRelAPI;
using Xunit;
using static CyviRel.ComplianceKit.Tests.VersionControlTests;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// A new controlled document of the configured SOP class is refused unless an approved change
	/// request authorizes it; the module also writes the resulting links back onto that request.
	/// </summary>
	public class ChangeRequestTests
	{
		private const int ChangeRequestType = 110, AuthorizingChangeRequest = 1101, TargetWorkingCopy = 1103, AffectedWorkingCopies = 1105, ChangeRequestControlledDocument = 1102;

		private const int ApprovedChangeRequest = 212, Cancelled = 214, Discarded = 6, ChangeRequestStatus = 1108, CompletedStatus = 5;

		private static TestApplication Start(bool autoComplete = false)
		{
			return Configure(TestApplication.Start("ChangeRequest.json").Configure(ModuleKey, Configuration()), autoComplete);
		}

		private static TestApplication Configure(TestApplication test, bool autoComplete = false, bool preventNewDocumentCreationWithoutCR = true)
		{
			return test.Configure("M-Files.ComplianceKit.ChangeRequest", new
			{
				Enabled = true,
				Classes = new { NewControlledDocument = new[] { new { Class = "Test.Class.NewDocumentChangeRequest", AutoComplete = autoComplete } } },
				VersionControlledClasses = new[] { new { Class = "Test.Class.SOP", PreventNewDocumentCreationWithoutCR = preventNewDocumentCreationWithoutCR } }
			});
		}

		[Fact]
		public void NewControlledDocumentNeedsAnApprovedChangeRequest()
		{
			var test = Start();
			var author = test.Vault.AsUser(1);
			var changeRequest = CreateChangeRequest(author);

			// Both a document with no request and one tied to a request that is not yet approved
			// must fail. The count of type 9 then proves that neither attempt left an object
			// behind.
			Assert.ThrowsAny<Exception>(() => CreateDocument(author, "SOP-1"));
			Assert.ThrowsAny<Exception>(() => CreateAuthorizedDocument(author, "SOP-1", changeRequest));
			Assert.Equal(0, Count(author, 9));

			changeRequest = SetChangeRequestState(author, changeRequest, ApprovedChangeRequest);
			var workingCopy = CreateAuthorizedDocument(author, "SOP-1", changeRequest);

			// The module updates the change request after the document is created, so it must be
			// read again before its lookups are checked.
			changeRequest = Latest(author, changeRequest.ObjVer.ObjID);
			Assert.Equal(workingCopy.ObjVer.ID, Lookup(changeRequest, TargetWorkingCopy));
			Assert.Equal(new[] { workingCopy.ObjVer.ID }, Lookups(changeRequest, AffectedWorkingCopies));
			Assert.Equal(Lookup(Latest(author, workingCopy.ObjVer.ObjID), ControlledDocument), Lookup(changeRequest, ChangeRequestControlledDocument));
		}

		[Fact]
		public void CancelledChangeRequestDiscardsItsNewDocument()
		{
			var test = Start();
			var author = test.Vault.AsUser(1);
			var changeRequest = SetChangeRequestState(author, CreateChangeRequest(author), ApprovedChangeRequest);
			var workingCopy = CreateAuthorizedDocument(author, "SOP-1", changeRequest);

			// Cancelling must discard both the working copy and the controlled document it belongs
			// to.
			changeRequest = SetChangeRequestState(author, changeRequest, Cancelled);

			workingCopy = Latest(author, workingCopy.ObjVer.ObjID);
			Assert.Equal(Discarded, Lookup(workingCopy, ControlledStatus));
			var controlledDocument = Latest(author, new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) });
			Assert.Equal(Discarded, Lookup(controlledDocument, ControlledStatus));
			var affected = changeRequest.Properties[changeRequest.Properties.IndexOf(AffectedWorkingCopies)].TypedValue.GetValueAsLookups();
			Assert.NotEqual(-1, affected[1].Version);
		}

		[Fact]
		public void ApprovedChangeRequestCompletesWhenItsDocumentIsReleased()
		{
			var test = Start(autoComplete: true);
			var author = test.Vault.AsUser(1);
			var changeRequest = SetChangeRequestState(author, CreateChangeRequest(author), ApprovedChangeRequest);
			var workingCopy = CreateAuthorizedDocument(author, "SOP-1", changeRequest);

			SetState(author, workingCopy, ReleasedState);

			// Completion happens after the release rather than inside it, so this polls every 100
			// ms for up to 8 seconds (about 80 reads). The assertion below then fails clearly once
			// the deadline has passed.
			var deadline = DateTime.UtcNow.AddSeconds(8);
			while (Lookup(Latest(author, changeRequest.ObjVer.ObjID), ChangeRequestStatus) != CompletedStatus && DateTime.UtcNow < deadline)
				System.Threading.Thread.Sleep(100);
			Assert.Equal(CompletedStatus, Lookup(Latest(author, changeRequest.ObjVer.ObjID), ChangeRequestStatus));
		}

		[Fact]
		public void ASecondVersionOfAReleasedBranchIsReleasedWithoutANewDocumentChangeRequest()
		{
			// Only the version control configuration is used here, so the first document can be
			// created and released without any change request.
			var test = TestApplication.Start("ChangeRequest.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1"), ReleasedState);
			Execute(author, "Version", ObjVerString(workingCopy), "0");
			// The change request module is configured only after the new version exists, with
			// creation prevention turned off.
			Configure(test, preventNewDocumentCreationWithoutCR: false);

			workingCopy = SetState(author, workingCopy, ReleasedState);

			Assert.Equal("2", Text(workingCopy, Major));
			Assert.Equal(2, Lookups(Latest(author, new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) }), ReleasedVersions).Length);
		}

		[Fact]
		public void AChangeRequestWhoseStatusIsRemovedIsStillSaved()
		{
			var test = Start();
			var author = test.Vault.AsUser(1);
			var changeRequest = CreateChangeRequest(author);

			// Removing the status property must not block the check-in. The status then reads back
			// as -1.
			var checkedOut = author.ObjectOperations.CheckOut(changeRequest.ObjVer.ObjID);
			author.ObjectPropertyOperations.RemoveProperty(checkedOut.ObjVer, ChangeRequestStatus);
			author.ObjectOperations.CheckIn(checkedOut.ObjVer);

			Assert.Equal(-1, Lookup(Latest(author, changeRequest.ObjVer.ObjID), ChangeRequestStatus));
		}

		[Fact]
		public void OnlyTheVaultOwnerDeletesAChangeRequestBeforeItEnds()
		{
			var test = Start();
			var owner = test.Vault.AsUser(1);
			var user = test.Vault.AsUser(2);
			var open = CreateChangeRequest(owner);
			// A request has to pass through Approved before it can be cancelled.
			var cancelled = SetChangeRequestState(owner, SetChangeRequestState(owner, CreateChangeRequest(owner), ApprovedChangeRequest), Cancelled);

			// User 2 may not delete an open request. The check afterwards confirms the failed
			// attempt left it undeleted.
			Assert.ThrowsAny<Exception>(() => user.ObjectOperations.DeleteObject(open.ObjVer.ObjID));
			Assert.False(Latest(owner, open.ObjVer.ObjID).VersionData.Deleted);

			// Once the request has ended, any user may delete it; the owner may delete it even
			// while it is still open.
			user.ObjectOperations.DeleteObject(cancelled.ObjVer.ObjID);
			owner.ObjectOperations.DeleteObject(open.ObjVer.ObjID);
			Assert.True(Latest(owner, cancelled.ObjVer.ObjID).VersionData.Deleted);
			Assert.True(Latest(owner, open.ObjVer.ObjID).VersionData.Deleted);
		}

		/// <summary>
		/// The request is created already checked in, so tests can change its state or check it out
		/// straight away.
		/// </summary>
		private static ObjectVersionAndProperties CreateChangeRequest(Vault vault)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 11));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "New SOP"));
			return vault.ObjectOperations.CreateNewObjectEx(ChangeRequestType, properties, null, false, true);
		}

		private static ObjectVersionAndProperties SetChangeRequestState(Vault vault, ObjectVersionAndProperties changeRequest, int state)
		{
			// The caller's copy may be stale because the module adds versions, so the state is set
			// on the latest version. The latest version is returned afterwards as well.
			var latest = Latest(vault, changeRequest.ObjVer.ObjID);
			vault.ObjectPropertyOperations.SetWorkflowState(latest.ObjVer, 102, state);
			return Latest(vault, changeRequest.ObjVer.ObjID);
		}

		private static ObjectVersionAndProperties CreateAuthorizedDocument(Vault vault, string title, ObjectVersionAndProperties changeRequest)
		{
			return CreateDocument(vault, title, 1, Property(AuthorizingChangeRequest, MFDataType.MFDatatypeLookup, changeRequest.ObjVer.ID));
		}

		private static int Count(Vault vault, int objectType)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, objectType);
			conditions.Add(-1, condition);
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Count;
		}
	}
}

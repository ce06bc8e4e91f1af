using System;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class VersionControlTests
	{
		internal const string ModuleKey = "M-Files.ComplianceKit.VersionControl";

		/// <summary>
		/// Property definition IDs from VersionControl.json. ControlledDocument points from a
		/// working copy to its controlled document (object type 9).
		/// </summary>
		internal const int ControlledStatus = 1010, Major = 1020, Variant = 1021, WorkingCopies = 1006, ReleasedVersions = 1009, ControlledDocument = 1004;

		/// <summary>
		/// Value-list item IDs of ControlledStatus, then the state IDs of the document workflow
		/// 101.
		/// </summary>
		internal const int InProgress = 1, Approved = 2, Released = 4;

		internal const int Draft = 201, ApprovedState = 202, ReleasedState = 203;

		/// <summary>
		/// Effective and Retired are further ControlledStatus items. The two states belong to the
		/// release workflow, which the tests address as 102.
		/// </summary>
		internal const int Effective = 5, Retired = 3, EffectiveState = 212, SupersededState = 213, EffectiveVersions = 1013, Signatures = 1012, RetireDate = 1011;

		/// <summary>
		/// One scheme, "Standard", has a single level Major and one branch property Variant, and
		/// class SOP is mapped to it. The tests that alter this go through JObject.FromObject.
		/// </summary>
		internal static object Configuration(bool changeRequestClasses = false) => new
		{
			Enabled = true,
			Schemes = new[]
			{
				new
				{
					Identifier = "Standard",
					Name = "Standard",
					SynchronizationLevel = 0,
					Levels = new[] { new { Name = "Major", Action = new { Default = "New version" }, PropertyDef = "Test.Property.Major", InitialValue = "1", Workflow = "Test.Workflow.Document" } },
					BranchProperties = new[] { new { Name = "Variant", Action = new { Default = "New variant" }, PropertyDef = "Test.Property.Variant", InitialValue = "{7A1E0C55-2F0B-4C62-9D1A-3E5B6C7D8E01}", Workflow = "Test.Workflow.Document" } }
				}
			},
			Classes = new[] { new { Class = "Test.Class.SOP", Scheme = "Standard" } },
			Workflows = new[] { new { Workflow = "Test.Workflow.Document", InProgress = new[] { "Test.State.Draft" }, Approved = new[] { "Test.State.Approved" }, Released = new[] { "Test.State.Released" } } }
		};

		[Fact]
		public void NewControlledDocumentBecomesATrunkWorkingCopyOfAControlledDocument()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);

			var created = CreateDocument(author, "SOP-1");

			var workingCopy = Latest(author, created.ObjVer.ObjID);
			// A document created as class 1 becomes a class 2 working copy on the trunk (variant
			// 1). A new type 9 object of class 1, with the same title, becomes its controlled
			// document.
			Assert.Equal(2, Lookup(workingCopy, 100));
			Assert.Equal(InProgress, Lookup(workingCopy, ControlledStatus));
			Assert.Equal(Draft, Lookup(workingCopy, 39));
			Assert.Equal("1", Text(workingCopy, Major));
			Assert.Equal(1, Lookup(workingCopy, Variant));
			Assert.Equal("1 EU", Text(workingCopy, 1003));

			int controlledDocumentId = Lookup(workingCopy, ControlledDocument);
			var controlledDocument = Latest(author, new ObjID { Type = 9, ID = controlledDocumentId });
			Assert.Equal(1, Lookup(controlledDocument, 100));
			Assert.Equal("SOP-1", Text(controlledDocument, 0));
			Assert.Equal(new[] { created.ObjVer.ID }, Lookups(controlledDocument, WorkingCopies));
			Assert.Equal(InProgress, Lookup(controlledDocument, ControlledStatus));
			// The module must leave the controlled document checked in after writing to it.
			Assert.False(controlledDocument.VersionData.ObjectCheckedOut);
		}

		[Fact]
		public void ReleasedWorkingCopyGetsAReleasedVersion()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = CreateDocument(author, "SOP-1");

			var released = SetState(author, workingCopy, ReleasedState);

			Assert.Equal(Released, Lookup(released, ControlledStatus));
			var controlledDocument = Latest(author, new ObjID { Type = 9, ID = Lookup(released, ControlledDocument) });
			Assert.Equal(Released, Lookup(controlledDocument, ControlledStatus));
			var releasedVersions = Lookups(controlledDocument, ReleasedVersions);
			Assert.Single(releasedVersions);
			var releasedVersion = Latest(author, new ObjID { Type = 0, ID = releasedVersions[0] });
			// A release creates a new type 0 object of class 3. It points back to the working copy
			// through 1008, carries the same major and title, and has its own copy of the file.
			Assert.Equal(3, Lookup(releasedVersion, 100));
			Assert.Equal(workingCopy.ObjVer.ID, Lookup(releasedVersion, 1008));
			Assert.Equal(Released, Lookup(releasedVersion, ControlledStatus));
			Assert.Equal("1", Text(releasedVersion, Major));
			Assert.Equal("SOP-1", Text(releasedVersion, 0));
			Assert.Equal(1, releasedVersion.VersionData.FilesCount);
			// Property 46 on the controlled document must list the working copy first, then the
			// released version.
			Assert.Equal(new[] { workingCopy.ObjVer.ID, releasedVersions[0] }, Lookups(controlledDocument, 46));
		}

		[Fact]
		public void BranchActionsVersionCancelAndBranchAReleasedWorkingCopy()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1"), ReleasedState);

			var actions = Execute(author, "VersionControl.GetBranchActions", ObjVerString(workingCopy));
			Assert.Contains("\"Method\":\"Retire\"", actions);
			Assert.Contains("\"Method\":\"Version\"", actions);
			Assert.Contains("\"Method\":\"Branch\"", actions);

			// With argument "0" the Major level rises from 1 to 2, and the working copy returns to
			// Draft and InProgress.
			Execute(author, "Version", ObjVerString(workingCopy), "0");
			workingCopy = Latest(author, workingCopy.ObjVer.ObjID);
			Assert.Equal("2", Text(workingCopy, Major));
			Assert.Equal(InProgress, Lookup(workingCopy, ControlledStatus));
			Assert.Equal(Draft, Lookup(workingCopy, 39));

			// Cancel restores the values before Version: Major 1 and status Released.
			Execute(author, "Cancel", ObjVerString(workingCopy));
			workingCopy = Latest(author, workingCopy.ObjVer.ObjID);
			Assert.Equal("1", Text(workingCopy, Major));
			Assert.Equal(Released, Lookup(workingCopy, ControlledStatus));

			// Without a variant argument, Branch returns a prompt dialog and changes nothing.
			Assert.Contains("promptDialogParams", Execute(author, "Branch", ObjVerString(workingCopy), "0"));
			// Variant item 2 makes a second working copy next to the trunk, which stays on variant
			// 1.
			string output = Execute(author, "Branch", ObjVerString(workingCopy), "0", "2");
			var controlledDocument = Latest(author, new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) });
			var copies = Lookups(controlledDocument, WorkingCopies);
			Assert.Equal(2, copies.Length);
			var branch = Latest(author, new ObjID { Type = 0, ID = copies.Single(id => id != workingCopy.ObjVer.ID) });
			// The output names the new branch by type and ID, without its version.
			Assert.Contains(ObjVerString(branch).Replace("-" + branch.ObjVer.Version, ""), output);
			Assert.Equal(2, Lookup(branch, Variant));
			Assert.Equal(InProgress, Lookup(branch, ControlledStatus));
			// Branching from the new branch into variant 1 is refused with
			// UnauthorizedAccessException.
			Assert.Throws<UnauthorizedAccessException>(() => Execute(author, "Branch", ObjVerString(branch), "0", "1"));
		}

		[Fact]
		public void MakingASecondReleaseEffectiveSupersedesTheFirstAndTheEffectiveVersionFollows()
		{
			// The configuration becomes a JObject so that class keys and a release workflow can be
			// added.
			var configuration = Newtonsoft.Json.Linq.JObject.FromObject(Configuration());
			configuration["Classes"][0]["ReleasedVersionWorkflow"] = "Test.Workflow.Release";
			configuration["Classes"][0]["AutoSupersedeState"] = "Test.State.Superseded";
			configuration["Classes"][0]["EffectiveVersionsProperty"] = "Test.Property.EffectiveVersions";
			((Newtonsoft.Json.Linq.JArray)configuration["Workflows"]).Add(Newtonsoft.Json.Linq.JObject.FromObject(new { Workflow = "Test.Workflow.Release", Released = new[] { "Test.State.Published" }, Effective = new[] { "Test.State.Effective" }, Retired = new[] { "Test.State.Superseded" } }));
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, configuration);
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1"), ReleasedState);
			var controlledDocument = new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) };
			var first = Latest(author, new ObjID { Type = 0, ID = Lookups(Latest(author, controlledDocument), ReleasedVersions).Single() });

			// Released versions live in workflow 102, so the default 101 of SetState would not
			// fit.
			Assert.Equal(Effective, Lookup(SetState(author, first, EffectiveState, 102), ControlledStatus));
			Assert.Equal(new[] { first.ObjVer.ID }, Lookups(Latest(author, controlledDocument), EffectiveVersions));

			// Version then release again gives a second released version next to the first.
			Execute(author, "Version", ObjVerString(Latest(author, workingCopy.ObjVer.ObjID)), "0");
			SetState(author, workingCopy, ReleasedState);
			var second = Latest(author, new ObjID { Type = 0, ID = Lookups(Latest(author, controlledDocument), ReleasedVersions).Single(id => id != first.ObjVer.ID) });
			Assert.Equal(Released, Lookup(second, ControlledStatus));
			SetState(author, second, EffectiveState, 102);

			first = Latest(author, first.ObjVer.ObjID);
			// Making the second effective moves the first to the superseded state with status
			// Retired. EffectiveVersions then holds only the second, and the document's status
			// stays Released.
			Assert.Equal(SupersededState, Lookup(first, 39));
			Assert.Equal(Retired, Lookup(first, ControlledStatus));
			var document = Latest(author, controlledDocument);
			Assert.Equal(new[] { second.ObjVer.ID }, Lookups(document, EffectiveVersions));
			Assert.Equal(Released, Lookup(document, ControlledStatus));
		}

		[Fact]
		public void UndoCheckOutOfAWorkingCopyWorksButItsCreationCannotBeCancelled()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = CreateDocument(author, "SOP-1");

			// Undoing a checkout of an existing working copy is allowed.
			author.ObjectOperations.UndoCheckout(author.ObjectOperations.CheckOut(workingCopy.ObjVer.ObjID).ObjVer);
			Assert.False(author.ObjectOperations.IsObjectCheckedOut(workingCopy.ObjVer.ObjID));

			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "SOP-2"));
			// With check-in false the new object stays checked out. Undoing that would cancel its
			// creation, which is refused.
			var draft = author.ObjectOperations.CreateNewObjectEx(0, properties, null, false, false);
			Assert.Contains("cannot be cancelled", Assert.ThrowsAny<Exception>(() => author.ObjectOperations.UndoCheckout(draft.ObjVer)).Message);
		}

		[Fact]
		public void RetireAndResumeABranch()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1"), ReleasedState);
			var releasedVersion = new ObjID { Type = 0, ID = Lookups(Latest(author, new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) }), ReleasedVersions).Single() };

			Assert.Contains("promptDialogParams", Execute(author, "Retire", ObjVerString(workingCopy)));
			// Retire needs a date in yyyy-MM-dd form. It leaves the working copy with no state
			// (-1) and writes the date to the released version's RetireDate.
			Execute(author, "Retire", ObjVerString(workingCopy), DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));
			workingCopy = Latest(author, workingCopy.ObjVer.ObjID);
			Assert.Equal(Retired, Lookup(workingCopy, ControlledStatus));
			Assert.Equal(-1, Lookup(workingCopy, 39));
			Assert.Equal(DateTime.Today.AddDays(7), (DateTime)Latest(author, releasedVersion).Properties.SearchForProperty(RetireDate).TypedValue.Value);
			Assert.DoesNotContain("\"Method\":\"Retire\"", Execute(author, "VersionControl.GetBranchActions", ObjVerString(workingCopy)));

			// Resume returns the working copy to the Released state and clears RetireDate.
			Execute(author, "Resume", ObjVerString(workingCopy));
			workingCopy = Latest(author, workingCopy.ObjVer.ObjID);
			Assert.Equal(Released, Lookup(workingCopy, ControlledStatus));
			Assert.Equal(ReleasedState, Lookup(workingCopy, 39));
			Assert.True(Latest(author, releasedVersion).Properties.SearchForProperty(RetireDate).TypedValue.IsNULL());
		}

		/// <summary>
		/// Calls a vault extension method as the user of the vault view.
		/// </summary>
		internal static string Execute(Vault vault, string method, params string[] input)
		{
			// Arguments travel as a JSON array of strings. Execute(v, "Branch", "0-5-3", "0")
			// sends ["0-5-3","0"].
			return vault.ExtensionMethodOperations.ExecuteVaultExtensionMethod(method, Newtonsoft.Json.JsonConvert.SerializeObject(input));
		}

		/// <summary>
		/// Type, ID and version joined by dashes, for example "0-5-3".
		/// </summary>
		internal static string ObjVerString(ObjectVersionAndProperties ovap) => ovap.ObjVer.Type + "-" + ovap.ObjVer.ID + "-" + ovap.ObjVer.Version;

		[Fact]
		public void ClientsGetTheVersionControlMetadata()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);

			// Only class 2 is a branch class. Released versions (class 3) count as working-copy
			// classes but not as branch classes.
			Assert.Equal("[2]", Execute(author, "VersionControl.GetBranchClasses"));
			var elements = Newtonsoft.Json.Linq.JObject.Parse(Execute(author, "VersionControl.GetVersionControlElements"));
			Assert.Equal(new[] { 1 }, elements["ControlledDocumentClasses"].ToObject<int[]>());
			Assert.Equal(new[] { 2, 3 }, elements["WorkingCopyClasses"].ToObject<int[]>());
			Assert.Equal(WorkingCopies, (int)elements["WorkingCopiesPropertyDef"]);
			Assert.Equal(ControlledStatus, (int)elements["ControlledStatusPropertyDef"]);
			Assert.Equal(Released, (int)elements["ControlledStatusItems"]["Released"]);
			Assert.Contains(elements["AllCommands"], c => (string)c["Id"] == "Version-Standard-Major" && (string)c["Name"] == "New version");
			Assert.Contains(elements["AllCommands"], c => (string)c["Id"] == "Branch-Standard-Variant");
		}

		[Fact]
		public void DeletingTheControlledDocumentDeletesItsWorkingCopiesAndReleases()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1"), ReleasedState);
			var controlledDocument = new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) };
			int releasedVersion = Lookups(Latest(author, controlledDocument), ReleasedVersions).Single();

			// Destroying the controlled document is refused, while deleting it also deletes its
			// working copy and released version.
			Assert.ThrowsAny<Exception>(() => author.ObjectOperations.DestroyObject(controlledDocument, true, -1));
			author.ObjectOperations.DeleteObject(controlledDocument);

			Assert.True(Latest(author, workingCopy.ObjVer.ObjID).VersionData.Deleted);
			Assert.True(Latest(author, new ObjID { Type = 0, ID = releasedVersion }).VersionData.Deleted);
		}

		[Fact]
		public void DeletingAReleasedVersionDeletesItsSignatures()
		{
			var test = TestApplication.Start("VersionControl.json").Configure(ModuleKey, Configuration());
			var author = test.Vault.AsUser(1);
			var workingCopy = SetState(author, CreateDocument(author, "SOP-1", 1, Property(Signatures, MFDataType.MFDatatypeLookup, 1)), ReleasedState);
			var releasedVersion = new ObjID { Type = 0, ID = Lookups(Latest(author, new ObjID { Type = 9, ID = Lookup(workingCopy, ControlledDocument) }), ReleasedVersions).Single() };
			Assert.Equal(new[] { 1 }, Lookups(Latest(author, releasedVersion), Signatures));

			author.ObjectOperations.DeleteObject(releasedVersion);

			// The signature object (type 110, ID 1) goes with the released version that lists it.
			Assert.True(Latest(author, new ObjID { Type = 110, ID = 1 }).VersionData.Deleted);
		}

		internal static ObjectVersionAndProperties SetState(Vault vault, ObjectVersionAndProperties ovap, int state, int workflow = 101)
		{
			var latest = Latest(vault, ovap.ObjVer.ObjID);
			vault.ObjectPropertyOperations.SetWorkflowState(latest.ObjVer, workflow, state);
			return Latest(vault, ovap.ObjVer.ObjID);
		}

		internal static ObjectVersionAndProperties CreateDocument(Vault vault, string title, int objectClass = 1, params PropertyValue[] more)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, objectClass));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
			foreach (var property in more)
				properties.Add(-1, property);
			// The temp file is removed in finally, even when creation throws.
			string path = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllText(path, "Text of " + title);
			var files = new SourceObjectFiles();
			files.AddFile(title, "txt", path);
			try
			{
				return vault.ObjectOperations.CreateNewObjectEx(0, properties, files, true, true);
			}
			finally
			{
				System.IO.File.Delete(path);
			}
		}

		internal static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		internal static ObjectVersionAndProperties Latest(Vault vault, ObjID objID)
		{
			return vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true, false);
		}

		/// <summary>
		/// Returns -1 for an absent or NULL property. Lookups returns an empty array and Text
		/// returns null for an absent property.
		/// </summary>
		internal static int Lookup(ObjectVersionAndProperties ovap, int propertyDef)
		{
			int index = ovap.Properties.IndexOf(propertyDef);
			if (index == -1 || ovap.Properties[index].TypedValue.IsNULL())
				return -1;
			return ovap.Properties[index].TypedValue.GetValueAsLookup().Item;
		}

		internal static int[] Lookups(ObjectVersionAndProperties ovap, int propertyDef)
		{
			int index = ovap.Properties.IndexOf(propertyDef);
			if (index == -1 || ovap.Properties[index].TypedValue.IsNULL())
				return new int[0];
			return ovap.Properties[index].TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray();
		}

		internal static string Text(ObjectVersionAndProperties ovap, int propertyDef)
		{
			int index = ovap.Properties.IndexOf(propertyDef);
			return index == -1 ? null : ovap.Properties[index].TypedValue.DisplayValue;
		}
	}
}

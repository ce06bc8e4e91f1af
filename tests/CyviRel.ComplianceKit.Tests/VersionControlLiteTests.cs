using System;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class VersionControlLiteTests
	{
		private static TestApplication Start()
		{
			return Configure(TestApplication.Start("VersionControlLite.json"));
		}

		private static TestApplication Configure(TestApplication test)
		{
			// Two levels, Major starting at 1 and Minor at 0, so a new object reads "1.0".
			return test.Configure("M-Files.ComplianceKit.VersionControlLite", new
			{
				Enabled = true,
				Workflows = new[]
				{
					new
					{
						Workflow = "Test.Workflow.Procedure",
						Levels = new[] { new { Name = "Major", PropertyDef = "Test.Property.Major", InitialValue = "1" }, new { Name = "Minor", PropertyDef = "Test.Property.Minor", InitialValue = "0" } },
						Actions = new object[]
						{
							new { Type = "Version", Transitions = new[] { "Test.Transition.Submit" }, Level = 2 },
							new { Type = "Version", Transitions = new[] { "Test.Transition.Approve" }, Level = 1 },
							new { Type = "Publish", States = new[] { "Test.State.Approved" } },
							new { Type = "Retire", Transitions = new[] { "Test.Transition.Retire" } },
							new { Type = "Demote", Transitions = new[] { "Test.Transition.Demote" } }
						}
					}
				},
				Schemes = new[]
				{
					new
					{
						// ObjType is given as the string "0", not a number.
						Identifier = "Procedures", Workflow = "Test.Workflow.Procedure", ObjType = "0",
						SinglePublishedVersionProperty = "Test.Property.PublishedVersion", MultiPublishedVersionsProperty = "Test.Property.PublishedVersions", LatestVersionProperty = "Test.Property.LatestVersion",
						PublishedVersion = new
						{
							Class = "Test.Class.PublishedProcedure", Workflow = "Test.Workflow.Published", State = "Test.State.Effective", PublishOption = "SingleAndMulti",
							SupersedeTransitions = new[] { "Test.Transition.Supersede" }, RetireTransitions = new[] { "Test.Transition.RetirePublished" }, OriginalProperty = "Test.Property.Original", PublishedFromProperty = "Test.Property.PublishedFrom"
						}
					}
				}
			});
		}

		// The author (user 1) acts: the module handles only what users do.
		private static ObjVerEx CreateProcedure(Vault author)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			// Property 38 is set to 101, the same workflow ID that Transition passes.
			properties.Add(-1, Property(38, MFDataType.MFDatatypeLookup, 101));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "SOP-1"));
			string path = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllText(path, "procedure");
			var files = new SourceObjectFiles();
			files.AddFile("SOP-1", "txt", path);
			var created = author.ObjectOperations.CreateNewObjectEx(0, properties, files, true, true);
			// The temp file is no longer needed once the vault holds its copy.
			System.IO.File.Delete(path);
			return ObjVerEx.Latest(author, created.ObjVer.ObjID);
		}

		private static ObjVerEx Transition(Vault author, ObjVerEx obj, int transition)
		{
			// Always acts on the latest version, because each transition adds one.
			author.ObjectPropertyOperations.SetWorkflowStateTransition(ObjVerEx.Latest(author, obj.ObjID).ObjVer, 101, transition);
			return ObjVerEx.Latest(author, obj.ObjID);
		}

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		private static int[] Lookups(ObjVerEx obj, int property)
		{
			return obj.GetLookups(property).Cast<Lookup>().Select(l => l.Item).ToArray();
		}

		[Fact]
		public void WorkflowNumbersTheVersions()
		{
			var author = Start().Vault.AsUser(1);

			var procedure = CreateProcedure(author);
			Assert.True(procedure.HasPropertyFlag(1002));
			Assert.Equal("1.0", procedure.GetPropertyText(1004));

			// 301 is Submit. 1010 and 1011 hold Major and Minor, 1004 joins them, and the version
			// comment names the raised level.
			procedure = Transition(author, procedure, 301);
			Assert.Equal("1", procedure.GetPropertyText(1010));
			Assert.Equal("1", procedure.GetPropertyText(1011));
			Assert.Equal("1.1", procedure.GetPropertyText(1004));
			Assert.Equal("Minor: 1.1", procedure.VersionComment);

			// The control properties cannot be taken away once the object has them.
			var checkedOut = author.ObjectOperations.CheckOut(procedure.ObjID);
			author.ObjectPropertyOperations.RemoveProperty(checkedOut.ObjVer, 1004);
			// The refusal comes at check-in, not at RemoveProperty, and its message names the
			// object's title.
			Assert.Contains("SOP-1", Assert.ThrowsAny<Exception>(() => author.ObjectOperations.CheckIn(checkedOut.ObjVer)).Message);
		}

		[Fact]
		public void ApprovalPublishesTheVersion()
		{
			var author = Start().Vault.AsUser(1);
			// Submit then Approve: 1.0 goes to 1.1, then to 2.0 and is published.
			var procedure = Transition(author, Transition(author, CreateProcedure(author), 301), 302);

			Assert.Equal("2.0", procedure.GetPropertyText(1004));
			// 1012 holds the single published version, 1013 the multi ones, and 1014 the latest of
			// those. After the first approval, 1013 and 1014 point at the same object.
			int single = Lookups(procedure, 1012).Single(), first = Lookups(procedure, 1013).Single();
			Assert.Equal(first, Lookups(procedure, 1014).Single());
			var published = ObjVerEx.Latest(author, new ObjID { Type = 0, ID = single });
			Assert.Equal(2, published.Class);
			Assert.Equal(211, published.State);
			Assert.Equal("2.0", published.GetPropertyText(1004));
			Assert.True(published.HasPropertyFlag(1001));
			Assert.True(published.HasPropertyFlag(1003));
			// Both 1015 and 1016 on the published object point back to the procedure.
			Assert.Equal(procedure.ID, Lookups(published, 1016).Single());
			Assert.Equal(procedure.ID, Lookups(published, 1015).Single());
			Assert.Equal(1, published.Info.FilesCount);
			Assert.False(ObjVerEx.Latest(author, new ObjID { Type = 0, ID = first }).HasPropertyFlag(1003));

			// The next approval updates the single published version, adds a multi one and supersedes the old one.
			procedure = Transition(author, Transition(author, Transition(author, procedure, 303), 301), 302);
			Assert.Equal("3.0", procedure.GetPropertyText(1004));
			Assert.Equal(single, Lookups(procedure, 1012).Single());
			Assert.Equal("3.0", ObjVerEx.Latest(author, new ObjID { Type = 0, ID = single }).GetPropertyText(1004));
			var multi = Lookups(procedure, 1013);
			Assert.Equal(2, multi.Length);
			int second = multi.Single(id => id != first);
			Assert.Equal(second, Lookups(procedure, 1014).Single());
			Assert.Equal(212, ObjVerEx.Latest(author, new ObjID { Type = 0, ID = first }).State);
			Assert.Equal(211, ObjVerEx.Latest(author, new ObjID { Type = 0, ID = second }).State);

			// Retire follows the published versions to their latest state: the effective one is retired, the superseded one stays.
			procedure = Transition(author, procedure, 304);
			Assert.Equal(212, ObjVerEx.Latest(author, new ObjID { Type = 0, ID = first }).State);
			Assert.Equal(213, ObjVerEx.Latest(author, new ObjID { Type = 0, ID = second }).State);

			// Demote takes the object out of version control and its workflow.
			procedure = Transition(author, procedure, 305);
			Assert.Equal(-1, procedure.Workflow);
			Assert.False(procedure.HasProperty(1002));
		}

		[Fact]
		public void ControlledObjectsCannotBeDeletedOrDestroyed()
		{
			var author = Start().Vault.AsUser(1);
			var procedure = Transition(author, CreateProcedure(author), 301);

			Assert.Contains("SOP-1", Assert.ThrowsAny<Exception>(() => author.ObjectOperations.DeleteObject(procedure.ObjID)).Message);
			Assert.ThrowsAny<Exception>(() => author.ObjectOperations.DestroyObject(procedure.ObjID, true, -1));
			Assert.ThrowsAny<Exception>(() => author.ObjectOperations.DestroyObject(procedure.ObjID, false, 1));
			Assert.False(ObjVerEx.Latest(author, procedure.ObjID).Info.Deleted);
			// Two versions, the creation and the Submit transition. The refused delete and destroy
			// calls add none.
			Assert.Equal(2, ObjVerEx.Latest(author, procedure.ObjID).History.Count());

			// An object outside the controlled workflow may go.
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 2));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "Note"));
			var note = author.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
			// A class 2 object created without workflow 101 is not guarded, so its delete must
			// succeed.
			author.ObjectOperations.DeleteObject(note.ObjVer.ObjID);
		}
	}
}

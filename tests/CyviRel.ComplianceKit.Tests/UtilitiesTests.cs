using System;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRelAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	public class UtilitiesTests
	{
		private const string Key = "M-Files.ComplianceKit.Utilities";

		/// <summary>
		/// Creates a type 0 object of class 1 with a title and a department lookup (1002). Property
		/// 1003 is sent empty; the module fills it with the sequence number.
		/// </summary>
		private static ObjVerEx Create(Vault vault, string title, int department)
		{
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, title));
			properties.Add(-1, Property(1002, MFDataType.MFDatatypeLookup, department));
			properties.Add(-1, Property(1003, MFDataType.MFDatatypeText, null));
			var created = vault.ObjectOperations.CreateNewObjectEx(0, properties, null, false, true);
			return ObjVerEx.Latest(vault, created.ObjVer.ObjID);
		}

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}

		private static string Number(Vault vault, ObjVerEx obj)
		{
			// Reads the latest version because the number is written after the object is created.
			return ObjVerEx.Latest(vault, obj.ObjID).GetPropertyText(1003);
		}

		[Fact]
		public void SequenceNumbersObjectsPerSequencingValue()
		{
			var test = TestApplication.Start("Utilities.json").Configure(Key, new
			{
				Enabled = true,
				Sequences = new[] { new { SequenceIdentifier = "Numbers", PropertyDefs = new[] { "Test.Property.Department" }, SequenceValueProperty = "Test.Property.DocumentNumber", InitialValue = "1" } }
			});
			var clerk = test.Vault.AsUser(1);

			var first = Create(clerk, "A", 1);
			var second = Create(clerk, "B", 1);
			var other = Create(clerk, "C", 2);
			// A rename after numbering must not renumber: "A" keeps 1.
			clerk.ObjectPropertyOperations.SetProperty(ObjVerEx.Latest(clerk, first.ObjID).ObjVer, Property(0, MFDataType.MFDatatypeText, "A, renamed"));

			// Numbers count per department value. Department 1 gets 1 then 2, and department 2
			// restarts at InitialValue "1".
			Assert.Equal("1", Number(clerk, first));
			Assert.Equal("2", Number(clerk, second));
			Assert.Equal("1", Number(clerk, other));
			// The sequence state is kept in named value storage under "sequence_identifiers".
			Assert.Contains("sequence_identifiers", test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.ComplianceKit.UniqueSequences").Names.Cast<string>());

			// The sequencing property cannot change once the number is given.
			var error = Assert.ThrowsAny<Exception>(() => clerk.ObjectPropertyOperations.SetProperty(ObjVerEx.Latest(clerk, other.ObjID).ObjVer, Property(1002, MFDataType.MFDatatypeLookup, 1)));
			Assert.Contains("Department", error.Message);
			// After the refusal, the department still shows its old value, department 2's display
			// name.
			Assert.Equal("HR", ObjVerEx.Latest(clerk, other.ObjID).GetPropertyText(1002));
		}

		[Fact]
		public void FileVersionIsNumberedAndGuarded()
		{
			var test = TestApplication.Start("Utilities.json").Configure(Key, new { Enabled = true, FileVersionOptions = new { Enabled = true } });
			var clerk = test.Vault.AsUser(1);
			var path = System.IO.Path.GetTempFileName();
			System.IO.File.WriteAllText(path, "draft");
			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 1));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "Manual"));
			properties.Add(-1, Property(1001, MFDataType.MFDatatypeInteger, 1));
			var files = new SourceObjectFiles();
			files.Add(-1, new SourceObjectFile { SourceFilePath = path, Title = "Manual", Extension = "txt" });
			var id = clerk.ObjectOperations.CreateNewObjectEx(0, properties, files, true, true).ObjVer.ObjID;
			Func<string> fileVersion = () => ObjVerEx.Latest(clerk, id).GetPropertyText(1001);

			// A new object starts at file version 1 (the guard refuses an empty one at its check-in); a metadata-only save keeps it.
			Assert.Equal("1", fileVersion());
			clerk.ObjectPropertyOperations.SetProperty(ObjVerEx.Latest(clerk, id).ObjVer, Property(1002, MFDataType.MFDatatypeLookup, 2));
			Assert.Equal("1", fileVersion());

			// The user cannot set the file version himself.
			var error = Assert.ThrowsAny<Exception>(() => clerk.ObjectPropertyOperations.SetProperty(ObjVerEx.Latest(clerk, id).ObjVer, Property(1001, MFDataType.MFDatatypeInteger, 5)));
			Assert.Contains("File version", error.Message);
			Assert.Equal("1", fileVersion());
		}

		[Fact]
		public void PublicLinkSharingIsSwitchedOnAndOff()
		{
			// The module is left disabled: the switches stay available all the same.
			var test = TestApplication.Start("Utilities.json");

			test.Execute("Utilities.UpdatePublicLinkSharingSettings", "DisableSharing");
			// Sharing is disabled first. AllowSharingLatest then sets only the latest-version flag
			// and leaves Enabled false.
			var response = JObject.Parse(test.Execute("Utilities.UpdatePublicLinkSharingSettings", "AllowSharingLatest"));

			var settings = test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.Core.Sharing.PublicLinks.Settings");
			Assert.Equal("False", settings["Enabled"].ToString());
			Assert.Equal("True", settings["AllowSharingLatestVersion"].ToString());
			// With sharing off, the returned directive offers the AllowSharing command next.
			Assert.Contains("data-domain-command=\"AllowSharing\"", (string)response["Directives"][0]["Content"]);
			// A command name that is not recognised is refused with an ArgumentException.
			Assert.ThrowsAny<ArgumentException>(() => test.Execute("Utilities.UpdatePublicLinkSharingSettings", "Share"));
		}

		[Fact]
		public void DataProtectionIsSwitchedOnAndOff()
		{
			var test = TestApplication.Start("Utilities.json");

			var response = JObject.Parse(test.Execute("Utilities.UpdateDataProtectionSettings", "AllowDataProtection"));
			// The setting is stored as the string "1" or "0". The response always offers the
			// opposite command.
			Assert.Equal("1", test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.Client.Cache.Settings")["DataFileProtectionEnabled"].ToString());
			Assert.Contains("data-domain-command=\"DisableDataProtection\"", (string)response["Directives"][0]["Content"]);

			test.Execute("Utilities.UpdateDataProtectionSettings", "DisableDataProtection");
			Assert.Equal("0", test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFConfigurationValue, "M-Files.Client.Cache.Settings")["DataFileProtectionEnabled"].ToString());
		}
	}
}

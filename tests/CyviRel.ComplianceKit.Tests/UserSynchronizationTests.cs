using System;
using System.IO;
using System.Linq;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// Each test starts a fresh vault from UserSynchronization.json, with the module enabled and
	/// active synchronization on, and acts as user 1.
	/// </summary>
	public class UserSynchronizationTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.UserSynchronization";
		/// <summary>
		/// Person is an object type ID (CreateNewObjectEx takes it as the type), and the rest are
		/// property definition IDs. Persons finds a user's person through the UserName lookup.
		/// </summary>
		private const int Person = 101, FullName = 1101, UserName = 1102, Groups = 1103, Email = 1104, Disabled = 1105, Deleted = 1106;

		[Fact]
		public void NewUserAccountGetsAPersonObjectThatFollowsItsAccount()
		{
			var vault = Start().Vault.AsUser(1);

			vault.LoginAccountOperations.AddLoginAccount(new LoginAccount { AccountName = "bob", UserName = "bob", FullName = "Bob Baker", EmailAddress = "bob@example.com" });
			var bob = vault.UserOperations.AddOrUndeleteUserAccount(new UserAccount { LoginName = "bob" });

			var person = Single(vault, bob.ID);
			Assert.Equal("Bob Baker", Text(vault, person, FullName));
			Assert.Equal("bob@example.com", Text(vault, person, Email));
			Assert.False(Flag(vault, person, Deleted));

			var login = vault.LoginAccountOperations.GetLoginAccount("bob");
			login.FullName = "Robert Baker";
			vault.LoginAccountOperations.ModifyLoginAccount(login);
			// A later change to the login account must reach the existing person. Single also
			// proves that no second person was made.
			Assert.Equal("Robert Baker", Text(vault, Single(vault, bob.ID), FullName));

			var group = vault.UserGroupOperations.GetUserGroupAdmin(100);
			group.UserGroup.Members.Add(-1, bob.ID);
			vault.UserGroupOperations.UpdateUserGroupAdmin(group);
			Assert.Contains(100, Lookups(vault, Single(vault, bob.ID), Groups));

			// Removing the account keeps the person but flags it both deleted and disabled. Single
			// would fail if the person vanished from the search.
			vault.UserOperations.RemoveOrDisableUserAccount(bob.ID);
			person = Single(vault, bob.ID);
			Assert.True(Flag(vault, person, Deleted));
			Assert.True(Flag(vault, person, Disabled));
		}

		[Fact]
		public void SecondPersonForTheSameUserIsRefused()
		{
			var vault = Start().Vault.AsUser(1);
			vault.LoginAccountOperations.AddLoginAccount(new LoginAccount { AccountName = "bob", UserName = "bob", FullName = "Bob Baker" });
			var bob = vault.UserOperations.AddOrUndeleteUserAccount(new UserAccount { LoginName = "bob" });

			var properties = new PropertyValues();
			properties.Add(-1, Property(100, MFDataType.MFDatatypeLookup, 101));
			properties.Add(-1, Property(0, MFDataType.MFDatatypeText, "Bob again"));
			properties.Add(-1, Property(UserName, MFDataType.MFDatatypeLookup, bob.ID));
			// The refusal must name the setting that permits duplicates, and the original person
			// must stay the only one.
			var error = Assert.ThrowsAny<Exception>(() => vault.ObjectOperations.CreateNewObjectEx(Person, properties, null, false, true));
			Assert.Contains("Allow Duplicate Users", error.Message);
			Assert.Single(Persons(vault, bob.ID));
		}

		[Fact]
		public void FullSynchronizationCreatesAPersonForEveryAccount()
		{
			var test = Start();
			Assert.Empty(Persons(test.Vault, 2));

			test.Execute("SynchronizeAllUserAccounts");
			// Persons are checked only after the queued tasks under the module key have run.
			test.RunTasks("M-Files.ComplianceKit.UserSynchronization");

			var anna = Single(test.Vault, 2);
			Assert.Equal("Anna Alder", Text(test.Vault, anna, FullName));
			Assert.Contains(100, Lookups(test.Vault, anna, Groups));
			// User 1 must still have exactly one person after the full run, so a full
			// synchronization must not duplicate existing persons.
			Assert.Single(Persons(test.Vault, 1));
			var status = test.Vault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFApplicationDefinedObject, "M-Files.ComplianceKit.UserSynchronization.Status");
			// The status is JSON text under "latest". The match needs a string value after
			// EndedSuccessfullyTimestamp, so a null timestamp fails.
			Assert.Contains("EndedSuccessfullyTimestamp\":\"", (string)status["latest"]);
		}

		[Fact]
		public void FailedSynchronizationShowsItsFailureInTheDashboard()
		{
			// Start is not used here because TestMode must be added. ForceOutcome "Abort" makes
			// the run fail whatever the data.
			var test = TestApplication.Start("UserSynchronization.json").Configure(ModuleKey, new { Enabled = true, ActiveSynchronization = true, TestMode = new { Enabled = true, ForceOutcome = "Abort" } });

			test.Execute("SynchronizeAllUserAccounts");
			test.RunTasks("M-Files.ComplianceKit.UserSynchronization");

			string dashboard = test.Execute("UserSynchronization_GetBackgroundSyncStatus");
			Assert.Contains("The synchronization failed", dashboard);
			Assert.Contains("Test mode forced outcome.", dashboard);
		}

		[Fact]
		public void PersonsAreKeptWithoutTheOptionalNamedACL()
		{
			var vault = Start(withNamedAcl: false).Vault.AsUser(1);

			vault.LoginAccountOperations.AddLoginAccount(new LoginAccount { AccountName = "bob", UserName = "bob", FullName = "Bob Baker" });
			var bob = vault.UserOperations.AddOrUndeleteUserAccount(new UserAccount { LoginName = "bob" });

			Assert.Equal("Bob Baker", Text(vault, Single(vault, bob.ID), FullName));
		}

		private static TestApplication Start(bool withNamedAcl = true)
		{
			string vaultFile = "UserSynchronization.json";
			// Without the named ACL, a copy of the vault description is written to the temp folder
			// with the ACL alias renamed, so the module cannot resolve it. The fixed file name is
			// overwritten on every call.
			if (!withNamedAcl)
			{
				vaultFile = Path.Combine(Path.GetTempPath(), "UserSynchronizationNoNACL.json");
				File.WriteAllText(vaultFile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vaults", "UserSynchronization.json")).Replace("M-Files.UserSynchronization.NACL", "Other.NACL"));
			}
			return TestApplication.Start(vaultFile).Configure(ModuleKey, new { Enabled = true, ActiveSynchronization = true });
		}

		/// <summary>
		/// Searches every object type for objects whose UserName lookup is the given user account
		/// ID. Returns an empty array when none match.
		/// </summary>
		private static ObjectVersion[] Persons(Vault vault, int userId)
		{
			var conditions = new SearchConditions();
			var condition = new SearchCondition();
			condition.ConditionType = MFConditionType.MFConditionTypeEqual;
			condition.Expression.SetPropertyValueExpression(UserName, MFParentChildBehavior.MFParentChildBehaviorNone);
			condition.TypedValue.SetValue(MFDataType.MFDatatypeLookup, userId);
			conditions.Add(-1, condition);
			return vault.ObjectSearchOperations.SearchForObjectsByConditions(conditions, MFSearchFlags.MFSearchFlagNone, false).Cast<ObjectVersion>().ToArray();
		}

		private static ObjVer Single(Vault vault, int userId)
		{
			// Assert.Single fails on zero or several persons, so every caller also checks
			// uniqueness.
			return Assert.Single(Persons(vault, userId)).ObjVer;
		}

		private static PropertyValue Get(Vault vault, ObjVer objVer, int propertyDef)
		{
			// Reads the latest version, so an older ObjVer still sees later changes. Returns null
			// when the property is absent.
			return vault.ObjectPropertyOperations.GetProperties(vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, false, false)).SearchForProperty(propertyDef);
		}

		private static string Text(Vault vault, ObjVer objVer, int propertyDef) => Get(vault, objVer, propertyDef).TypedValue.DisplayValue;

		/// <summary>
		/// An absent property or a NULL value reads as false, while Text and Lookups throw on an
		/// absent property.
		/// </summary>
		private static bool Flag(Vault vault, ObjVer objVer, int propertyDef) => Get(vault, objVer, propertyDef)?.TypedValue.Value as bool? == true;

		private static int[] Lookups(Vault vault, ObjVer objVer, int propertyDef) => Get(vault, objVer, propertyDef).TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).ToArray();

		private static PropertyValue Property(int id, MFDataType type, object value)
		{
			var property = new PropertyValue { PropertyDef = id };
			property.TypedValue.SetValue(type, value);
			return property;
		}
	}
}

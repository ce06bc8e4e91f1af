using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CyviRelAPI;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration.Logging;
using SysLoc = System.Globalization;

namespace CyviRel.ComplianceKit.UserSynchronization
{
	/// <summary>
	/// Wrapper for <see cref="UserAccount"/>.
	/// </summary>
	public class UserObject
	{
		/// <summary>
		/// Login account.
		/// </summary>
		public LoginAccount LoginAccount { get; set; }

		/// <summary>
		/// User account.
		/// </summary>
		public UserAccount UserAccount { get; set; }

		/// <summary>
		/// User group ids.
		/// </summary>
		public HashSet<int> UserGroupIds { get; set; }

		private static ILogger GetLogger()
		{
			return LogManager.GetLogger( typeof( UserObject ) );
		}

		private ILogger logger = LogManager.GetLogger( typeof( UserObject ) );

		/// <summary>
		/// Determine whether login account is a configured user in the vault.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="loginAccount"></param>
		/// <param name="userAccount"></param>
		/// <returns></returns>
		public static bool IsVaultUser( Vault vault, LoginAccount loginAccount, out UserAccount userAccount )
		{
			userAccount = null;
			// Matching is by exact login name against every vault user, and the first match wins.
			foreach( UserAccount user in vault.UserOperations.GetUserAccounts() )
			{
				if( user.LoginName == loginAccount.AccountName )
				{
					userAccount = user;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Looks up the relevant metadata card and updates it so that is marked as deleted.
		/// </summary>
		/// <param name="vault">The vault to make the change in.</param>
		/// <param name="config">The configuration to use.</param>
		/// <param name="userToDelete">The user to mark as deleted.</param>
		public static void MarkDeleted( Vault vault, UserSynchronizationConfiguration config,
			CyviRelAPI.UserAccount userToDelete )
		{
			var userObject = SearchForExistingUserObject( vault, config, userToDelete );
			// An object already deleted is undeleted first when creation is enabled, so the
			// deleted flags can be written on a live object.
			if( userObject != null && userObject.Deleted && config.ObjectCreationEnabled ) // undelete if configuration has changed meanwhile
			{
				GetLogger().Debug( $@"User {userToDelete.ID}: Undeleting object {userObject.ObjVer}." );
				userObject = vault.ObjectOperations.UndeleteObject( userObject.ObjVer.ObjID );
			}
			// When no object exists there is nothing to mark, and the call does nothing.
			if( userObject != null )
				MarkDeleted( vault, config, userObject.ObjVer );
		}

		/// <summary>
		/// Looks up the relevant metadata card and updates it so that is marked as deleted.
		/// </summary>
		/// <param name="vault">The vault to make the change in.</param>
		/// <param name="config">The configuration to use.</param>
		/// <param name="userToDelete">The user to mark as deleted.</param>
		public static void MarkDeleted( Vault vault, UserSynchronizationConfiguration config,
			ObjVer userToDelete )
		{
			// Set the necessary properties.
			PropertyValues props = null;
			// Disabled is set only together with Deleted; if the Deleted property is not resolved,
			// Disabled is left unchanged.
			if( config.DeletedProperty.IsResolved )
			{
				props = new PropertyValues();
				var propDel = new PropertyValue();
				propDel.PropertyDef = config.DeletedProperty;
				propDel.Value.SetValue( MFDataType.MFDatatypeBoolean, true );
				props.Add( -1, propDel );

				if( config.DisabledProperty.IsResolved )
				{
					var propDis = new PropertyValue();
					propDis.PropertyDef = config.DisabledProperty;
					propDis.Value.SetValue( MFDataType.MFDatatypeBoolean, true );
					props.Add( -1, propDis );
				}
			}
			// An ID of -1 means the enabled-account property is not configured.
			if( config.EnabledAccountExists.ID != -1 )
			{
				props = props ?? new PropertyValues();
				var pv = new PropertyValue();
				pv.PropertyDef = config.EnabledAccountExists.ID;
				pv.Value.SetValue( MFDataType.MFDatatypeBoolean, false );
				props.Add( -1, pv );
			}

			// Update.
			if( props != null )
			{
				// If none of the three properties is configured, props stays null and no write is
				// made.
				GetLogger().Debug( $"Setting properties of {userToDelete} to those of deleted user." );
				vault.ObjectPropertyOperations.SetProperties( userToDelete, props );
			}
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public UserObject( Vault vault, UserSynchronizationConfiguration config, LoginAccount loginAccount,
			UserAccount userAccount,
			HashSet<int> userGroups )
		{
			if( loginAccount == null )
			{
				try
				{
					/*
					  This is to improve LDAP collaboration: If the user holidng the lock has not been
				         synchronized the login account stored in M-Files will not exist if we do not
				         fetch it, which in turn means that the metadata on the new object is not
				         produced. This will lead to clashes when the user not holding the lock has created
					  the corresponding object. And asking about login accounts that do not exist, on
				         the other hand, provides proper error handling.
				    */
					loginAccount = vault.UserOperations.GetLoginAccountOfUser( userAccount.ID );
					logger?.TraceFormat( "User {0}: found a login account: {1}", userAccount.ID, new SensitiveData(userAccount.LoginName, SensitivityFlag.AccountName) );
				}
				catch( COMException x )
				{
					// A not-found error only means the user has no login account; the object
					// continues with a null login account and every other error propagates.
					if( !MFUtils.IsCyviRelNotFoundError( x ) )
					{
						throw;
					}
				}
			}

			this.LoginAccount = loginAccount;
			this.UserAccount = userAccount;

			this.UserGroupIds = userGroups;
		}

		/// <summary>
		/// Create an associated object for the <see cref="UserAccount"/>
		/// if it does not exist, otherwise undelete.
		/// </summary>
		/// <returns>null if no configured user class could be found.</returns>
		public ObjVer CreateOrUndelete( Vault vault, UserSynchronizationConfiguration config )
		{
			// When creation is disabled, no object is created or undeleted and the caller gets
			// null.
			if( !config.ObjectCreationEnabled )
				return null;

			var existingObject = SearchForExistingUserObject( vault, config, this.UserAccount );

			if( existingObject != null )
			{
				if( existingObject.Deleted )
				{
					logger?.Debug( $@"User {this.UserAccount.ID }: Undeleting object {existingObject.ObjVer}." );
					existingObject = vault.ObjectOperations.UndeleteObject( existingObject.ObjVer.ObjID );
				}
				logger?.Debug( $@"User {this.UserAccount.ID }: Saving now undeleted object {existingObject.ObjVer}." );
				// Existing objects are updated through Save with no transaction cache and no
				// cached old values, so the current properties are read from the vault.
				return this.Save( vault, config, existingObject.ObjVer, null, null );
			}
			else
			{
				// Get standard properties.
				var propertyValues = this.GetObjectPropertiesAsPropertyValues( config, null );

				// Add class-associated object (User) properties
				var propertyValue = new PropertyValue();
				var newLookup = new Lookup();

				// Process Workflow if exists ==================================================================
				int userClassWorkflow = vault.ClassOperations.GetObjectClass( config.Class.ID ).Workflow;
				// A workflow ID of 0 means the class has no workflow, so no workflow or state is
				// set.
				if( userClassWorkflow != 0 ) //Workflow
				{
					//New Object Workflow
					propertyValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow; //Workflow
					propertyValue.Value.SetValue( MFDataType.MFDatatypeLookup, userClassWorkflow );
					// The same PropertyValue is then changed for state and class; this relies on
					// Add storing a copy.
					propertyValues.Add( -1, propertyValue );

					int firstWorkflowState = MFUtils.GetFirstWorkflowState( vault, userClassWorkflow );

					//New Object State
					propertyValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState; //State
					propertyValue.Value.SetValue( MFDataType.MFDatatypeLookup, firstWorkflowState );
					propertyValues.Add( -1, propertyValue );
				}

				// Add Class PropertyDefs
				propertyValue.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;
				newLookup.Item = config.Class;
				propertyValue.Value.SetValueToLookup( newLookup );
				propertyValues.Add( -1, propertyValue );

				// Add classs-assigned name identifying the entry.
				if( config.ClassAssociatedNamePropertyDef != -1 )
				{
					propertyValue.PropertyDef = config.ClassAssociatedNamePropertyDef;
					propertyValue.Value.SetValue( config.ClassAssociatedNamePropertyDefDatatype, this.UserAccount.LoginName );
					propertyValues.Add( -1, propertyValue );
				}

				// Create the new object.
				logger?.Debug( $"User {this.UserAccount.ID}: creating a new object.");
				try
				{
					return vault.ObjectOperations.CreateNewObjectEx(
						config.ObjectType,
						propertyValues,
						new SourceObjectFiles(),
						false,
						true,
						config.NACL?.AccessControlList ).ObjVer;
				}
				catch( Exception e )
				{
					// Only the first line of the inner message is kept, with the user ID added;
					// the original exception stays as the inner exception.
					throw new Exception( $"User object creation failed for user ID: {this.UserAccount.ID}. {e.Message.Split( '\n' )[ 0 ]}", e );
				}
			}
		}

		/// <summary>
		/// Call SetProperties with retries.
		/// </summary>
		/// <remarks>
		/// As of MF2019R1, there seems to be some sort of a race condition if the metadata card is edited by a workflow. However, just calling
		/// SetProperties again seems to work fine. :(
		/// </remarks>
		public static ObjVer SetPropertiesSafe( Vault vault, ObjVer objVer, PropertyValues props, int sleepMs = 750, int attemptsRemaining = 10 )
		{
			try
			{
				return vault.ObjectPropertyOperations.SetProperties( objVer, props ).ObjVer;
			}
			catch( Exception e )
			{
				// Only the newer-version conflict is retried; any other error, or running out of
				// attempts, rethrows. With the defaults this is up to 11 calls with 750 ms between
				// them.
				if( attemptsRemaining == 0 || !e.Message.StartsWith( "There is a newer version of this object on the server." ) )
					throw;
				Thread.Sleep( sleepMs );
				// The same ObjVer is passed on each retry, so a retry succeeds only if the server
				// accepts the original version again.
				return SetPropertiesSafe( vault, objVer, props, sleepMs: sleepMs, attemptsRemaining: attemptsRemaining - 1 );
			}
		}

		/// <summary>
		/// Saves any changes to <see cref="UserAccount"/> and the associated object.
		/// </summary>
		/// <returns>null if no configured user class could be found.</returns>
		public ObjVer Save( Vault vault, UserSynchronizationConfiguration config,
			ObjVer userObject = null,
			NamedValues transactionCache = null, PropertyValues oldValues = null )
		{
			// If we don't have an associated object then go find it.
			if( userObject == null )
			{
				var foundObject = SearchForExistingUserObject( vault, config, this.UserAccount );
				// A deleted match is brought back only when creation is enabled; otherwise Save
				// does nothing and returns null.
				if( foundObject != null && foundObject.Deleted )
				{
					logger?.Trace($"User {this.UserAccount.ID}: existing object {foundObject.ObjVer} is deleted.");
					if( !config.ObjectCreationEnabled )
						return null;
					userObject = vault.ObjectOperations.UndeleteObject( foundObject.ObjVer.ObjID ).ObjVer;
				}
				else if( foundObject != null )
				{
					userObject = foundObject.ObjVer;
					logger?.Trace( $"User {this.UserAccount.ID}: existing object {userObject} is found." );
				}
				else
				{
					logger?.Trace($"User {this.UserAccount.ID}: no existing object found.");
				}
			}

			// No associated object found.
			if( userObject == null )
				return null;

			// Get existing properties.
			PropertyValues originalProperties = oldValues ?? vault.ObjectPropertyOperations.GetProperties( userObject );
			HashSet<int> existingPropertyValueIDs = new HashSet<int>();
			foreach( PropertyValue pv in originalProperties )
			{
				existingPropertyValueIDs.Add( pv.PropertyDef );
			}

			// Now determine which properties should have values.
			PropertyValues newObjectProperties = this.GetObjectPropertiesAsPropertyValues(
				config, existingPropertyValueIDs );

			// Figure out if anything has changed.
			bool hasChanged = false;
			foreach( PropertyValue pv in newObjectProperties )
			{
				// Only proposed properties are compared, so properties present on the object but
				// not proposed are never flagged as changes.
				if( originalProperties.Exists( pv.PropertyDef ) )
				{
					PropertyValue pvOriginal = originalProperties.GetProperty( pv.PropertyDef );
					if( this.EqualsWithShallowCompare( pvOriginal.TypedValue, pv.TypedValue ) )
						continue;

					hasChanged = true;
					if( pvOriginal.TypedValue.DataType == MFDataType.MFDatatypeLookup || pvOriginal.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup )
					{
						logger?.DebugFormat( "User {0}: property {1} changes: IDs: '{2}' => '{3}'.",
							this.UserAccount.ID, pv.PropertyDef,
							this.LookupsToIdString( pvOriginal.TypedValue.GetValueAsLookups() ),
							this.LookupsToIdString( pv.TypedValue.GetValueAsLookups() ) );
					}
					else
					{
						logger?.DebugFormat( "User {0}: property {1} changes: '{2}' => '{3}'", this.UserAccount.ID, pv.PropertyDef,
							new SensitiveData( pvOriginal.GetValueAsUnlocalizedText(), SensitivityFlag.PropertyValueText ),
							new SensitiveData( pv.GetValueAsUnlocalizedText(), SensitivityFlag.PropertyValueText) );
					}
				}
				else
				{
					hasChanged = true;
					if( pv.TypedValue.DataType == MFDataType.MFDatatypeLookup || pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup )
					{
						logger?.DebugFormat( "User {0}: property {1} being added: => IDs: '{2}'.",
							this.UserAccount.ID, pv.PropertyDef, this.LookupsToIdString( pv.TypedValue.GetValueAsLookups() ) );
					}
					else
					{
						logger?.DebugFormat( "User {0}: property {1} added: => '{2}'.", this.UserAccount.ID, pv.PropertyDef,
							new SensitiveData( pv.GetValueAsUnlocalizedText(), SensitivityFlag.PropertyValueText ) );
					}
				}
			}

			PropertyValue pvDisabled, pvDeleted;
			// If the new values say deleted but not disabled, Disabled is forced to true so a
			// deleted user is never left enabled.
			if( config.DeletedProperty.IsResolved && config.DisabledProperty.IsResolved
				&& newObjectProperties.TryGetProperty( config.DisabledProperty.ID, out pvDisabled )
				&& newObjectProperties.TryGetProperty( config.DeletedProperty.ID, out pvDeleted )
				&& pvDeleted.GetValue<bool>()
				&& !pvDisabled.GetValue<bool>() )
			{
				pvDisabled.TypedValue.SetValue( MFDataType.MFDatatypeBoolean, true );
				newObjectProperties.SetProperty( pvDisabled );
				logger?.Debug( $"User {this.UserAccount.ID}: changing to disabled = Yes." );
				hasChanged = true;
			}

			// Save changes if necessary.
			if( hasChanged )
			{
				logger?.Debug( $"User {this.UserAccount.ID}: Saving updated values to {userObject}." );

				// Transaction cache - to compare this value with the value at the end of the workflow
				if( transactionCache != null && this.UserGroupIds != null )
				{
					var key = $"GroupsOfUser.{this.UserAccount.ID}";
					transactionCache.set_Value( key, this.UserGroupIds );
				}

				// A change is written only when at least one value differs, avoiding a new object
				// version on every sync.
				return SetPropertiesSafe( vault, userObject, newObjectProperties );
			}
			else
			{
				logger?.Debug( $"User {this.UserAccount.ID}: Nothing to update in {userObject}." );
			}

			// Done.
			return userObject;
		}

		private string LookupsToIdString( Lookups lookups )
		{
			var sb = new StringBuilder();
			var iterator = lookups.GetEnumerator();
			while( iterator.MoveNext() )
			{
				if( sb.Length != 0 )
					sb.Append( ", " );
				sb.Append( ( iterator.Current as Lookup ).Item );
			}
			return sb.ToString();
		}

		private bool EqualsWithShallowCompare( TypedValue tv1, TypedValue tv2 )
		{
			// First validate the datatypes too see that we're not checking the same.
			if( tv1.DataType != tv2.DataType )
				return false;

			// If we're looking at LOOKUP checks here we only check for equality with the Item field, for now.
			if( tv1.DataType == MFDataType.MFDatatypeLookup )
			{
				var lue1 = tv1.GetValueAsLookup();
				var lue2 = tv2.GetValueAsLookup();

				// Single lookups are equal only if both item and version match.
				if( lue1.Item != lue2.Item )
					return false;
				if( lue1.Version != lue2.Version )
					return false;
			}
			else
			{
				// Compare multiselect lookups so that we compare whether the
				// lookuped ids inside are equivilant and in the exact same order.
				if( tv1.DataType == MFDataType.MFDatatypeMultiSelectLookup )
				{
					// Multi-select lookups must hold the same IDs in the same order; a reordered
					// group list counts as a change.
					if( tv1.GetValueAsLookups().IsEqualEx( tv2.GetValueAsLookups(), EqualityCompareOptions.AreOrderedSubsets ) )
						return true;
					return false;
				}
				else
				{
					if( tv1.DataType == MFDataType.MFDatatypeText || tv1.DataType == MFDataType.MFDatatypeMultiLineText )
						return tv1.DisplayValue.Equals( tv2.DisplayValue );
					return tv1.CompareTo( tv2 ) == 0;
				}
			}

			return true;
		}

		private PropertyValues GetObjectPropertiesAsPropertyValues( UserSynchronizationConfiguration config,
			HashSet<int> existingPropertyValueIDs )
		{
			// When called for an existing object, only properties already on the object are
			// proposed, so configured properties missing from the card are never added on update;
			// for new objects the class-associated set is used.
			var proposedPropertyValueIDs = existingPropertyValueIDs ?? config.ClassAssociatedPropertyDefs;

			// First get properties prescribed by the class.
			var theseProps = new PropertyValues();
			// One PropertyValue is reused for every entry; this relies on Add taking a copy,
			// otherwise all entries would hold the last value set.
			var prop = new PropertyValue();
			var lookup = new Lookup();

			// Full name.
			if( config.FullNameProperty.IsResolved && proposedPropertyValueIDs.Contains( config.FullNameProperty ) && this.LoginAccount != null)
			{
				prop.PropertyDef = config.FullNameProperty;
				prop.Value.SetValue( config.FullNamePropertyDefDatatype, this.LoginAccount.FullName );
				theseProps.Add( -1, prop );
			}

			// Domain.
			if( config.DomainProperty.IsResolved && proposedPropertyValueIDs.Contains( config.DomainProperty ) && this.LoginAccount != null)
			{
				prop.PropertyDef = config.DomainProperty;
				prop.Value.SetValue( config.DomainPropertyDefDatatype, this.LoginAccount.DomainName );
				theseProps.Add( -1, prop );
			}

			// Standard: Disabled.
			if( config.DisabledProperty.IsResolved && proposedPropertyValueIDs.Contains( config.DisabledProperty ) )
			{
				prop.PropertyDef = config.DisabledProperty;

				if( this.LoginAccount != null )
				{
					// A user counts as disabled when the login account is disabled or the vault
					// role lacks the log-in flag.
					bool login_disabled = !this.LoginAccount.Enabled || !this.UserAccount.VaultRoles.HasFlag( MFUserAccountVaultRole.MFUserAccountVaultRoleLogIn );
					prop.Value.SetValue( MFDataType.MFDatatypeBoolean, login_disabled );
					theseProps.Add( -1, prop );
				}
				else if( !this.UserAccount.VaultRoles.HasFlag( MFUserAccountVaultRole.MFUserAccountVaultRoleLogIn ) )
				{// Enables the same mechanism as user deletion for when login account not applicable - for user deletion only
					prop.Value.SetValue( MFDataType.MFDatatypeBoolean, true );
					theseProps.Add( -1, prop );
				}
				}

			// Standard: Deleted.
			if( config.DeletedProperty.IsResolved && proposedPropertyValueIDs.Contains( config.DeletedProperty ) )
				{
					prop.PropertyDef = config.DeletedProperty;
					// A user being saved is present, so Deleted is always proposed as false;
					// MarkDeleted is the only path here that sets it to true.
					prop.Value.SetValue( MFDataType.MFDatatypeBoolean, false );
					theseProps.Add( -1, prop );
				}

			// Standard: Name or Title.
			prop.PropertyDef = (int) config.UserNameProperty;
				lookup.Item = this.UserAccount.ID;
				prop.Value.SetValueToLookup( lookup );
				theseProps.Add( -1, prop );

			// Standard: Email.
			if( config.EmailProperty.IsResolved && proposedPropertyValueIDs.Contains( config.EmailProperty ) && this.LoginAccount != null)
			{
				prop.PropertyDef = config.EmailProperty;
				prop.Value.SetValue( MFDataType.MFDatatypeText, this.LoginAccount.EmailAddress );
				theseProps.Add( -1, prop );
			}

			// Standard: Groups.
			if( config.UserGroupsProperty.IsResolved && proposedPropertyValueIDs.Contains( config.UserGroupsProperty ) )
				{
					prop.PropertyDef = config.UserGroupsProperty;
					var groups = new Lookups();
					foreach( var groupId in this.UserGroupIds )
				{
						// Group IDs are stored negated in the lookup, so group 5 becomes item -5;
						// the same Lookup instance is reused for each entry on the assumption that
						// Add copies it.
						lookup.Item = -groupId;
						groups.Add( -1, lookup );
					}
					prop.Value.SetValueToMultiSelectLookup( groups );
					theseProps.Add( -1, prop );
				}
			// Additional: Master license check box
			if( config.EnabledAccountExists.ID != -1 && proposedPropertyValueIDs.Contains( config.EnabledAccountExists.ID ) )
				{
					prop.PropertyDef = config.EnabledAccountExists.ID;
					if( this.LoginAccount != null )
					{
						// This holds the same disabled test as above; the stored value is its
						// negation, so true means the account exists, is enabled and may log in.
						bool loginEnabled = !this.LoginAccount.Enabled || !this.UserAccount.VaultRoles.HasFlag( MFUserAccountVaultRole.MFUserAccountVaultRoleLogIn );
						prop.Value.SetValue( MFDataType.MFDatatypeBoolean, !loginEnabled ); // MF false when ex. "Deleted internet user"
						theseProps.Add( -1, prop );
					}
					else if( !this.UserAccount.VaultRoles.HasFlag( MFUserAccountVaultRole.MFUserAccountVaultRoleLogIn ) )
					{// User does not have login account - but would it have been enabled?
						prop.Value.SetValue( MFDataType.MFDatatypeBoolean, false ); // MF false when ex. "Deleted internet user"
						theseProps.Add( -1, prop );
					}
				}

			return theseProps;
		}

		/// <summary>
		/// For a given user account search for an existing object.
		/// </summary>
		internal static ObjectVersion SearchForExistingUserObject( Vault vault, UserSynchronizationConfiguration config,
			UserAccount userAccount )
		{
			var objs = SearchForExistingUserObjects( vault, config, userAccount, null );
			// Search results are 1-indexed, so index 1 is the first hit; any further matches are
			// only reported to the event log by the search, not handled here.
			return objs.Count > 0 ? objs[ 1 ] : null; // We're interested in the first object found (vault.SearchForObjectsByConditions is 1-indexed).
		}

		/// <summary>
		/// For a single user or a collection of them, search for the first existing object using the configured object type and class and
		/// the configured lookup metadata properties.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="config">provides metadata property ID to search for</param>
		/// <param name="userAccount">if set, the search will be limited limited to that user's account ID; if null, userAccounts must be set</param>
		/// <param name="userAccounts">unless userAccount is set, use these account IDs in the search criteria, which accepts both users and groups</param>
		/// <returns>The list of objects found for the specified user account, or, if null, all objects found for the specified user account IDs</returns>
		internal static ObjectVersions SearchForExistingUserObjects( Vault vault, UserSynchronizationConfiguration config,
			UserAccount userAccount, HashSet<int> userAccounts )
		{
			// Exactly one of the two inputs must be set; both set or both null is rejected before
			// any search condition is built.
			if( userAccount != null && userAccounts != null || userAccount == null && userAccounts == null )
				throw new Exception( "Either userAccount or userAccounts should be set." );

			var sc = new SearchConditions();
			var sce = new SearchCondition();
			var lue = new Lookup();

			// 1) Search by the object type.
			sce.ConditionType = MFConditionType.MFConditionTypeEqual;
			sce.Expression.SetStatusValueExpression( MFStatusType.MFStatusTypeObjectTypeID );
			lue.Item = config.ObjectType;
			sce.TypedValue.SetValueToLookup( lue );
			sc.Add( -1, sce );

			// 2) Search by the user account id value.
			sce.ConditionType = MFConditionType.MFConditionTypeEqual;
			// The same condition object is reused after being added; the collection is assumed to
			// store a copy, since its expression and value are overwritten for the second
			// condition.
			sce.Expression.SetPropertyValueExpression( config.UserNameProperty, MFParentChildBehavior.MFParentChildBehaviorNone );

			var maxRecords = 500;
			if( userAccount != null )
			{
				lue.Item = userAccount.ID;
				sce.TypedValue.SetValueToLookup( lue );
			}
			else
			{
				var lues = new Lookups();
				foreach( var accountId in userAccounts )
				{
					lue.Item = accountId;
					lues.Add( -1, lue );
				}
				sce.TypedValue.SetValueToMultiSelectLookup( lues );
				// Each account ID may match both a user and a group object, so the limit is at
				// least twice the number of IDs; for 300 IDs it becomes 600 instead of 500.
				maxRecords = Math.Max( maxRecords, 2 * userAccounts.Count ); // for each user there are 2 objects: user and group
			}

			sc.Add( -1, sce );

			// Hard guard to prevent us from downing the whole app server.
			var result = vault.ObjectSearchOperations.SearchForObjectsByConditionsEx( sc, MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, maxRecords, 60 );

			// If more results exist than the limit, the call fails instead of returning a partial
			// set, so callers never act on a truncated list.
			if( result.MoreResults)
			{
				throw new Exception( "Search returns too many results. Duplicate user objects in the vault prevent modification of this magnitude.");
			}

			// Duplicates are only reported for a single-user search; the caller still gets all
			// results and takes the first.
			if( userAccount != null && result.Count > 1 )
			{
				var message = $@"User { userAccount.LoginName } (ID { userAccount.ID })" +
					@" is mapped to multiple user objects in the vault:" + "\r\n";
				foreach( ObjectVersion user in result )
					message += $@"{ user.Title } (ID { user.ObjVer.ID })" + "\r\n";
				SysUtils.ReportToEventLog( QMSCore.EventSourceId, message, EventLogEntryType.Warning );
			}

			return result.GetAsObjectVersions();
		}
	}
}

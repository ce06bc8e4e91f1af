/*
 * Collects notification recipients from several sources and turns them into one deduplicated set
 * of lower-case email addresses, then sends a custom vault notification to that set. Load
 * overloads walk expanded placeholder templates and lookups, sorting each value into user
 * accounts, user groups, person objects or free-text addresses, while Merge overloads fold in
 * other lists or raw strings. ResolveEmailAddresses then maps each bucket to addresses through the
 * shared RecipientCache, expanding nested groups recursively. The expected order is Load or Merge
 * first, then SendMail.
 */
using CyviRel.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.ComplianceKit.AdvancedNotifications.Models;
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Placeholders;
using CyviRelAPI;
using CyviRel.VAF.Configuration;

namespace CyviRel.ComplianceKit.AdvancedNotifications.Models
{
    public class RecipientList
    {
        /// <summary>
        /// Every argument is required and checked for null before any state is set. Accounts and
        /// groups use their own equality comparers, so duplicates are dropped as those comparers
        /// define; addresses use default string equality and person objects default ObjVerEx
        /// equality.
        /// </summary>
        public RecipientList(RecipientCache cache, MFIdentifier personObject, MFIdentifier emailAddressProp, MFIdentifier userAccountProp)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            if (personObject == null)
            {
                throw new ArgumentNullException("personObject");
            }

            if (emailAddressProp == null)
            {
                throw new ArgumentNullException("emailAddressProp");
            }

            if (userAccountProp == null)
            {
                throw new ArgumentNullException("userAccountProp");
            }

            Cache = cache;
            PersonObject = personObject;
            EmailAddressProperty = emailAddressProp;
            UserAccountProperty = userAccountProp;
            UserAccounts = new HashSet<UserAccount>(new UserAccountEqualityComparer());
            UserGroups = new HashSet<UserGroup>(new UserGroupEqualityComparer());
            EmailAddresses = new HashSet<string>();
            PersonObjects = new HashSet<ObjVerEx>();
        }

        private RecipientCache Cache { get; set; }
        /// <summary>
        /// The object type whose lookups Load files as person objects; it is cast to an int and
        /// compared with each lookup's ObjectType.
        /// </summary>
        private MFIdentifier PersonObject { get; set; }
        private MFIdentifier EmailAddressProperty { get; set; }
        private MFIdentifier UserAccountProperty { get; set; }

        /// <summary>
        /// Holds address text from loads, merges and person objects; ResolveEmailAddresses splits
        /// and validates each entry again before returning it.
        /// </summary>
        private HashSet<string> EmailAddresses { get; set; }
        private HashSet<UserAccount> UserAccounts { get; set; }
        private HashSet<UserGroup> UserGroups { get; set; }
        private HashSet<ObjVerEx> PersonObjects { get; set; }


        /// <summary>
        /// Builds the address set in four passes. Person objects add their cached email to the
        /// instance's EmailAddresses, so those addresses reach the result only through the last
        /// pass and stay stored for later calls. Accounts and groups share one ID collection, with
        /// groups appended after accounts, and each resolver filters by type. Returns an empty set
        /// when nothing resolves.
        /// </summary>
        public HashSet<string> ResolveEmailAddresses()
        {
            var emails = new HashSet<string>();

            // Process the Person Objects.
            if (!this.PersonObjects.IsNullOrEmpty())
            {
                foreach (var personObject in this.PersonObjects)
                {
                    var personObjectExItem = this.Cache.GetPersonObject(personObject.ID);
                    if (personObjectExItem != null)
                    {
                        // Trimming and lower-casing make the same address in different case
                        // collapse to one entry.
                        var email = personObjectExItem.Email.Trim().ToLower();
                        if (MFUtils.IsValidEmail(email))
                        {
                            this.EmailAddresses.Add(email);
                        }
                    }
                }
            }

            var ids = new UserOrUserGroupIDsClass();

            // Process the User Accounts.
            if (!this.UserAccounts.IsNullOrEmpty())
            {
                foreach (var userAccount in UserAccounts)
                {
                    ids.Add(-1, new UserOrUserGroupIDClass() { UserOrGroupID = userAccount.ID, UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount });
                }

                emails.UnionWith(this.ResolveUserAccountEmails(ids));
            }

            // Process the User Groups.
            if (!this.UserGroups.IsNullOrEmpty())
            {
                foreach (var userGroup in UserGroups)
                {
                    ids.Add(-1, new UserOrUserGroupIDClass() { UserOrGroupID = userGroup.ID, UserOrGroupType = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup });
                }

                emails.UnionWith(this.ResolveUserGroupEmails(ids));
            }


            if (!this.EmailAddresses.IsNullOrEmpty())
            {
                foreach (var emailAddress in this.EmailAddresses)
                {
                    emails.UnionWith(this.ParseEmailFromText(emailAddress));
                }
            }

            return emails;
        }

        private HashSet<string> ParseEmailFromText(string address)
        {
            var emails = new HashSet<string>();
            var textContent = address.Replace("\r\n", "\n").Trim().ToLower();
            if (textContent.Contains(';'))
            {
                var strs = textContent.Split(new[] { ';' });
                foreach (var str in strs)
                {
                    if (MFUtils.IsValidEmail(str.Trim()))
                    {
                        emails.Add(str.Trim());
                    }
                }
            }
            else if (textContent.Contains('\n'))
            {
                var strs = textContent.Split(new[] { '\n' });
                foreach (var str in strs)
                {
                    if (MFUtils.IsValidEmail(str.Trim()))
                    {
                        emails.Add(str.Trim());
                    }
                }
            }
            else
            {
                var strs = textContent.Split(new[] { ' ' });
                foreach (var str in strs)
                {
                    if (MFUtils.IsValidEmail(str.Trim()))
                    {
                        emails.Add(str.Trim());
                    }
                }
            }

            return emails;
        }

        /// <summary>
        /// Only group-type entries are used; a null or empty collection returns an empty set.
        /// </summary>
        private HashSet<string> ResolveUserGroupEmails(UserOrUserGroupIDs ids)
        {
            HashSet<string> recipients = new HashSet<string>();

            if (ids != null && ids.Count > 0)
            {
                foreach (UserOrUserGroupID id in ids)
                {
                    if (id.UserOrGroupType == MFUserOrUserGroupType.MFUserOrUserGroupTypeUserGroup)
                    {
                        ResolveSingleGroupEmails(ref recipients, id.UserOrGroupID);
                    }
                }
            }

            return recipients;
        }

        /// <summary>
        /// Adds every member address of one group to the caller's set, recursing into member groups
        /// so nested groups are flattened. A negative ID is made positive first, so -5 and 5
        /// resolve the same group. A group missing from the cache or with null members adds
        /// nothing.
        /// </summary>
        private void ResolveSingleGroupEmails(ref HashSet<string> recipients, int groupId)
        {
            if (groupId < 0)
                groupId *= -1;

            var userGroupItem = this.Cache.GetUserGroup(groupId);
            if (userGroupItem != null && userGroupItem.Members != null)
            {
                foreach (var member in userGroupItem.Members)
                {
                    if (member.IsGroup)
                    {
                        this.ResolveSingleGroupEmails(ref recipients, member.Id);
                    }
                    else
                    {
                        this.ResolveGroupMemberEmail(ref recipients, member.Id);
                    }
                }
            }
        }

        /// <summary>
        /// The member is looked up as a login account, and its normalised address is added only if
        /// it passes validation.
        /// </summary>
        private void ResolveGroupMemberEmail(ref HashSet<string> recipients, int memberId)
        {
            var loginAccountItem = this.Cache.GetLoginAccount(memberId);
            if (loginAccountItem != null)
            {
                var email = loginAccountItem.Email.Trim().ToLower();
                if (MFUtils.IsValidEmail(email))
                {
                    recipients.Add(email);
                }
            }
        }

        /// <summary>
        /// Only user-account entries are used; missing accounts and invalid addresses are skipped.
        /// </summary>
        private HashSet<string> ResolveUserAccountEmails(UserOrUserGroupIDs ids)
        {
            HashSet<string> emails = new HashSet<string>();
            foreach (UserOrUserGroupID id in ids)
            {
                if (id.UserOrGroupType == MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount)
                {
                    var loginAccountItem = this.Cache.GetLoginAccount(id.UserOrGroupID);
                    if (loginAccountItem != null)
                    {
                        var email = loginAccountItem.Email.Trim().ToLower();
                        if (MFUtils.IsValidEmail(email))
                        {
                            emails.Add(email);
                        }
                    }
                }
            }

            return emails;
        }

        /// <summary>
        /// Copies all four buckets from another list into this one. A null argument or null bucket
        /// is skipped, and the set comparers drop duplicates.
        /// </summary>
        public void Merge(RecipientList recipientHashSet)
        {
            if (recipientHashSet != null && recipientHashSet.UserAccounts != null)
            {
                foreach (UserAccount userAccount in recipientHashSet.UserAccounts)
                {
                    this.UserAccounts.Add(userAccount);
                }
            }

            if (recipientHashSet != null && recipientHashSet.UserGroups != null)
            {
                foreach (UserGroup userGroup in recipientHashSet.UserGroups)
                {
                    this.UserGroups.Add(userGroup);
                }
            }

            if (recipientHashSet != null && recipientHashSet.PersonObjects != null)
            {
                foreach (var personObject in recipientHashSet.PersonObjects)
                {
                    this.PersonObjects.Add(personObject);
                }
            }

            if (recipientHashSet != null && recipientHashSet.EmailAddresses != null)
            {
                foreach (var email in recipientHashSet.EmailAddresses)
                {
                    this.EmailAddresses.Add(email);
                }
            }
        }

        /// <summary>
        /// Each string is parsed as address text, so one entry may add several addresses.
        /// </summary>
        public void Merge(HashSet<string> recipients)
        {
            foreach (var recipient in recipients)
            {
                this.Merge(recipient);
            }
        }

        public void Merge(string recipient)
        {
            this.EmailAddresses.UnionWith(this.ParseEmailFromText(recipient));
        }

        /// <summary>
        /// Sends one notification only when at least one address resolves. The resolved set is
        /// returned whether or not sending succeeded, because send failures are logged rather than
        /// thrown.
        /// </summary>
        public HashSet<string> SendMail(Vault vault, string subject, string body)
        {
            var recipients = this.ResolveEmailAddresses();

            if (recipients.Count > 0)
            {
                this.SendNotification(vault, subject, body, recipients);
            }

            return recipients;
        }

        /// <summary>
        /// Sends to the addresses alone, with an empty user and group collection. Any exception is
        /// caught and written to the event log as two warnings: first the message, then the source,
        /// stack trace, inner exception, recipients, subject and body.
        /// </summary>
        private void SendNotification(Vault vault, string subject, string message, HashSet<string> addresses)
        {
            try
            {
                vault.NotificationOperations.SendCustomNotification(new UserOrUserGroupIDsClass(), false, this.ToStrings(addresses), true, subject, message);
            }
            catch (Exception ex)
            {
                var notificationReceivers = addresses.Aggregate("", (current, s) => current + (s + "; "));

                SysUtils.ReportToEventLog(QMSCore.EventSourceId, ex.Message,
                    System.Diagnostics.EventLogEntryType.Warning);

                SysUtils.ReportToEventLog(QMSCore.EventSourceId,
                    $@"Source
{ex.Source}

Stack Trace:
{ex.StackTrace}

Inner Exception:
{ex.InnerException}

Delivery Information:
Recipients: {notificationReceivers}

Subject: {subject}

Body: {message}", System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Normalises and validates each address once more, so only valid lower-case addresses
        /// reach the send call.
        /// </summary>
        private Strings ToStrings(HashSet<string> stringHashSet)
        {
            Strings strings = new StringsClass();
            foreach (string item in stringHashSet)
            {
                var email = item.Trim().ToLower();
                if (MFUtils.IsValidEmail(email))
                {
                    strings.Add(-1, email);
                }
            }

            return strings;
        }

        public void Load(Vault vault, ExpandedPlaceholderTemplate[] expandedTemplates)
        {
            foreach (var expTemplate in expandedTemplates)
            {
                this.Load(vault, expTemplate);
            }
        }

        /// <summary>
        /// Blank or whitespace-only text is ignored; otherwise the parsed addresses go into
        /// EmailAddresses.
        /// </summary>
        public void Load(string recipientStr)
        {
            if (!string.IsNullOrWhiteSpace(recipientStr))
            {
                this.Merge(this.ParseEmailFromText(recipientStr));
            }
        }

        /// <summary>
        /// Lookup and multi-select lookup values are loaded item by item so that users, groups and
        /// person objects are recognised. Any other data type is treated as address text taken from
        /// its display value.
        /// </summary>
        public void Load(Vault vault, ExpandedPlaceholderTemplate expTemplate)
        {
            foreach (var node in expTemplate.Children)
            {
                foreach (var expVal in node.GetExpandedValues<TypedValue>())
                {
                    switch (expVal.DataType)
                    {
                        case MFDataType.MFDatatypeLookup:
                        case MFDataType.MFDatatypeMultiSelectLookup:
                            var lookups = expVal.GetValueAsLookups();
                            foreach (Lookup lookup in lookups)
                            {
                                this.Load(vault, lookup);
                            }
                            break;

                        default:
                            this.Load(expVal.DisplayValue);
                            break;
                    }
                }
            }

        }

        /// <summary>
        /// Sorts one lookup into a bucket by its object type, ignoring deleted lookups. A user
        /// lookup pointing at the server user fails the first condition and reaches the last
        /// branch, so its display value is parsed as text, as for any unmatched type. If the
        /// account, group or object cannot be fetched, nothing is added.
        /// </summary>
        public void Load(Vault vault, Lookup lookup)
        {
            if (lookup.Deleted)
            {
                return;
            }

            if (lookup.ObjectType == (int)MFBuiltInValueList.MFBuiltInValueListUsers && lookup.Item != Constants.MFServerUserID)
            {
                
                var accountItem = vault.UserOperations.GetUserAccount(lookup.Item);
                if (accountItem != null)
                {
                    this.UserAccounts.Add(accountItem);
                    return;
                }
            }
            else if (lookup.ObjectType == (int)MFBuiltInValueList.MFBuiltInValueListUserGroups)
            {
                var accountItem = vault.UserGroupOperations.GetUserGroup(lookup.Item);
                if (accountItem != null)
                {
                    this.UserGroups.Add(accountItem);
                    return;
                }
            }
            else if (lookup.ObjectType == (int)this.PersonObject)
            {
                // Known object type, get the corresponding object.
                var objVerEx = lookup.ToObjVerEx(vault);
                if (objVerEx != null)
                {
                    this.PersonObjects.Add(objVerEx);
                    return;
                }
            }
            else
            {
                var displayValue = lookup.DisplayValue;
                this.Load(displayValue);
            }
        }
    }
}

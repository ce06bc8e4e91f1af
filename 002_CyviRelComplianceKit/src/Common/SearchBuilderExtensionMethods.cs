/*
 * Adds a lookup condition on one property to an MFSearchBuilder, built from an id array and passed
 * to the builder's Property method, with the lookup data type chosen by how many ids there are.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using System;

namespace CyviRel.ComplianceKit.Common
{
    public static class SearchBuilderExtensionMethods
    {
        /// <summary>
        /// REFERENCE ANY
        /// </summary>
        /// <param name="searchBuilder"></param>
        /// <param name="property"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static CyviRel.VAF.Common.MFSearchBuilder ReferencesAny(this CyviRel.VAF.Common.MFSearchBuilder searchBuilder, CyviRel.VAF.Configuration.MFIdentifier property, int[] ids)
        {
            if (searchBuilder == null)
                throw new ArgumentNullException("searchBuilder");
            // An empty array is rejected with the same ArgumentNullException as a null one.
            if (ids == null || ids.Length == 0)
                throw new ArgumentNullException("ids");
            // One id goes in as a single lookup value; two or more go in as a multi-select lookup
            // value.
            if (ids.Length == 1)
                return searchBuilder.Property(property, MFDataType.MFDatatypeLookup, ids[0]);
            return searchBuilder.Property(property, MFDataType.MFDatatypeMultiSelectLookup, ids);
        }
    }
}

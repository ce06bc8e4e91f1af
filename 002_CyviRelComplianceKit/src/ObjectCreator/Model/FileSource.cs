/*
 * Points at one version of one file of an object version, for passing files between steps.
 * Equality and hashing look only at FileID and FileVer. Two entries with the same file version
 * therefore compare equal even when ObjType, ObjID, Title or Size differ.
 */
using System;
using System.Runtime.Serialization;

namespace CyviRel.ComplianceKit.ObjectCreator.Model
{
    /// <summary>
    /// Reference to a file of an object version.
    /// </summary>
    [DataContract]
    class FileSource : IEquatable<FileSource>
    {
        [DataMember]
        public int ObjType { get; set; }
        [DataMember]
        public int ObjID { get; set; }
        [DataMember]
        public int ObjVer { get; set; }
        [DataMember]
        public int FileID { get; set; }
        [DataMember]
        public int FileVer { get; set; }
        [DataMember]
        public string Ext { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// Hashing on FileID alone stays consistent with Equals, because equal instances share
        /// FileID. Different versions of one file simply land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return this.FileID;
        }

        public override bool Equals( object obj )
        {
            var other = obj as FileSource;
            return other != null && this.Equals( other );
        }

        public bool Equals( FileSource other )
        {
            if ( other == null )
            {
                return false;
            }
            return this.FileID == other.FileID && this.FileVer == other.FileVer;
        }
    }
}

/*
 * Keeps a list of the objects referenced through one multi-select lookup property on an owner
 * object, and keeps that property and the list in step as items are added or removed. The list is
 * loaded once in the constructor from the owner's direct references. Add and Remove edit the
 * owner's property in memory and set HasChanged, which stays true until InformAboutSave is called
 * after the owner is saved. With markAffecting, each added object also gets a back-reference to
 * the owner in a second lookup property, saved on that object at once, and removing the object
 * clears it. Lock pins unversioned references to concrete versions.
 */
using CyviRel.VAF;
using CyviRelAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.ChangeRequest
{
	/// <summary>
	/// Count, Contains, CopyTo and enumeration read only the cached list, never the owner's
	/// property.
	/// </summary>
	public class AffectedCollection : ICollection<ObjVerEx>
	{
		/// <summary>
		/// Cached mirror of the owner's reference property, edited only together with that property
		/// in Add and Remove.
		/// </summary>
		private readonly List<ObjVerEx> affectedList;
		private readonly bool markAffecting;
		private readonly ObjVerEx affectingObject;
		private readonly MFIdentifier referenceProperty;
		private readonly MFIdentifier affectingProperty;

		/// <summary>
		/// Null until Locked is first read; after that it holds the computed answer, and Lock sets
		/// it to true.
		/// </summary>
		private bool? locked;

		public int Count
		{
			get
			{
				return this.affectedList.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public bool HasChanged { get; private set; }

		public bool Locked
		{
			get
			{
				if (!this.locked.HasValue)
				{
					var isLocked = false;
					// Computed once from the lookup at index 1 of the owner's reference property.
					// A version other than -1 counts as locked, and -1 is the same marker that
					// Lock replaces with concrete versions. With no lookups the collection counts
					// as unlocked.
					var affectedLookups = this.affectingObject.GetLookups(this.referenceProperty);
					if (affectedLookups.Count > 0)
					{
						isLocked = affectedLookups[1].Version != -1;
					}
					this.locked = isLocked;
				}
				return this.locked.Value;
			}
			private set
			{
				this.locked = value;
			}
		}

		public AffectedCollection( ObjVerEx owner, MFIdentifier referenceProperty, bool markAffecting = false, MFIdentifier affectingPropertyIdentifier = null)
		{
			this.affectingObject = owner;
			this.referenceProperty = referenceProperty;
			this.markAffecting = markAffecting;
			// Without a property to write the back-reference into, Add could not mark items, so
			// this combination is refused when the collection is built.
			if( this.markAffecting && affectingPropertyIdentifier == null)
			{
				throw new ArgumentException( "affectingPropertyIdentifier" );
			}
			this.affectingProperty = affectingPropertyIdentifier;
			// Read only here, so changes made to the owner's property outside this instance are
			// not seen by the list.
			this.affectedList = owner.GetDirectReferences( this.referenceProperty, false, true );
			this.HasChanged = false;
		}

		public void Add(ObjVerEx item)
		{
			if( this.markAffecting )
			{
				var result = item.GetDirectReference( this.affectingProperty );
				if( result != null )
				{
					// An item that already points at a different owner is refused, so an object
					// can be claimed by only one owner. An item that already points at this owner
					// is left as it is. An item with no back-reference has one written and saved
					// before the owner's property changes.
					if( result.ID != this.affectingObject.ID )
					{
						throw new Exception( string.Format( TextResources.AuthorizingChangeRequestFound, item.ToString( true ) ) );
					}
				}
				else
				{
					this.AddAffectingProperty( item );
				}
			}

			// The list and HasChanged change only when AddLookup reports the lookup was added, so
			// adding an already referenced item leaves both as they were.
			if( this.affectingObject.Properties.AddLookup( this.affectingObject.Vault.ResolveID( typeof( PropertyDef ), this.referenceProperty ), item.ObjVer ) )
			{
				this.HasChanged = true;
				this.affectedList.Add( item );
			}
			
		}

		public void CopyTo(ObjVerEx[] array, int arrayIndex)
		{
			this.affectedList.CopyTo( array, arrayIndex );
		}
		
		public bool Remove(ObjVerEx removed)
		{
			var changed = this.affectingObject.RemoveLookup( this.referenceProperty, removed );
			if( changed )
			{
				// Entries are matched by ID, so every cached entry for that object is dropped
				// whatever its version.
				this.affectedList.RemoveAll( removeCandidate => removeCandidate.ID == removed.ID );

				if( this.markAffecting )
				{
					ClearAffectingProperty(removed);
				}
				this.HasChanged = true;
			}

			return changed;
		}
		
		public void Clear()
		{
			// Walks backwards because each Remove deletes from affectedList. Going through Remove
			// also clears back-references when markAffecting is set.
			for( int i = this.affectedList.Count() - 1; i >= 0; i-- )
			{
				this.Remove( this.affectedList[ i ] );
			}
		}
		
		public bool Contains(ObjVerEx item)
		{
			return this.affectedList.Contains( item );
		}

		public void Lock()
		{
			if( this.Locked )
			{
				return;
			}

			// If the owner has no value for this property, nothing is changed and Locked stays
			// false, so a later call tries again.
			var references = this.affectingObject.GetProperty(referenceProperty);

			if (references != null)
			{
				var values = references.Value.GetValueAsLookups();
				foreach (Lookup item in values)
				{
					// A lookup with version -1 takes the version of the object as loaded by the
					// new ObjVerEx, and that object's back-reference to the owner is cleared and
					// saved. Lookups that are already pinned stay as they are.
					if (item.Version == -1)
					{
						var itemVer = new ObjVerEx(this.affectingObject.Vault, item.ObjectType, item.Item, item.Version);
						item.Version = itemVer.Version;
						ClearAffectingProperty(itemVer);
					}
				}
				// All edited lookups are written back to the owner in one SetProperty. The owner
				// is not saved here; HasChanged tells the caller to save it.
				references.Value.SetValueToMultiSelectLookup(values);
				this.affectingObject.SetProperty(references);
				this.Locked = true;
				this.HasChanged = true;
			}
		}

		/// <summary>
		/// Call after the owner is saved, so HasChanged reflects only edits made after that.
		/// </summary>
		public void InformAboutSave()
		{
			this.HasChanged = false;
		}

		private void AddAffectingProperty( ObjVerEx targetObject )
		{
			// The target is refreshed first, so the property is set on its latest loaded state,
			// and then only the target is saved.
			targetObject.Refresh();
			targetObject.SetProperty( this.affectingProperty, MFDataType.MFDatatypeLookup, this.affectingObject.ID );
			targetObject.SaveProperties();
		}

		private bool ClearAffectingProperty(ObjVerEx targetObject)
		{
			targetObject.Refresh();
			// Only when this owner was among the target's back-references is the property removed
			// and the target saved; otherwise nothing is saved and false is returned.
			var result = targetObject.RemoveLookup( this.affectingProperty, this.affectingObject);

			if( result )
			{
				targetObject.RemoveProperty( this.affectingProperty );
				targetObject.SaveProperties();
			}

			return result;
		}

		public IEnumerator<ObjVerEx> GetEnumerator()
		{
			return this.affectedList.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.affectedList.GetEnumerator();
		}
	}
}

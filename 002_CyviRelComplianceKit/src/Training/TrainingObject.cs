using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyviRel.VAF;
using CyviRel.VAF.Configuration;
using CyviRelAPI;
using CyviRel.VAF.Common;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.ComplianceKit.Training
{
	/// <summary>
	/// A base class for Training objects.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public abstract class TrainingObject<T>
		: ITrainingObject, IEquatable<ITrainingObject>
		where T : ITrainingObjectDefinition
	{
		/// <summary>
		/// Is the update to the Training Object required?
		/// </summary>
		/// <returns></returns>
		public abstract bool UpdateNeeded();

		/// <summary>
		/// Update the object in the Vault.
		/// </summary>
		/// <param name="workShift"></param>
		public abstract void Update(TrainingWorkShift workShift);

		/// <summary>
		/// The corresponding Configuration Object
		/// </summary>
		public virtual TrainingConfiguration Conf { get; set; }

		/// <summary>
		/// The corresponding definition object for this Training Object
		/// </summary>
		public virtual T Def { get; set; }

		/// <summary>
		/// The corresponding object in the Vault
		/// </summary>
		public virtual ObjVerEx ObjVerEx { get; set; }

		/// <summary>
		/// The corresponding vault object.
		/// </summary>
		public virtual Vault Vault
		{
			get
			{
				return ObjVerEx.Vault;
			}
		}

		/// <summary>
		/// All records for this training object
		/// </summary>
		public virtual HashSet<TrainingRecord> Records
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// A cache for Training Objects.
		/// </summary>
		public virtual TrainingObjectCache Cache { get; set; }

		/// <summary>
		/// Is this training object current?
		/// </summary>
		public bool Current
		{
			get
			{
				AssertInitialized();
				// A deleted object is never current, whatever its flag property says.
				if ( ObjVerEx.Info.Deleted )
				{
					return false;
				}
				// With no Current property configured, every non-deleted object counts as current.
				if ( Def.Current != null )
				{
					return ObjVerEx.HasPropertyFlag( Def.Current, true );
				}
				return true;
			}
		}

		/// <summary>
		/// Tests whether the state of the object prevents it from being deleted.
		/// </summary>
		public virtual void AssertDeletable()
		{
			// Deletion is refused only while the object is still current; the message names the
			// property that keeps it current.
			if ( Current )
			{
				var currentName = Def.Current != null ? Vault.PropertyDefOperations.GetPropertyDef( Def.Current.ID ).Name : string.Empty;
				throw new Exception( string.Format( TextResources.CannotDeleteStillCurrent, currentName ) );
			}
		}

		/// <summary>
		/// Tests that Conf, Def, ObjVerEx aren't null.
		/// </summary>
		public void AssertInitialized()
		{
			// Members that read the vault, definition or configuration depend on this check having
			// passed.
			if ( Conf == null || Def == null || ObjVerEx == null )
			{
				throw new InvalidOperationException( TextResources.ObjectNotInitialized );
			}
		}

		/// <summary>
		/// A hash value to allow this to be used in a hashset.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashing and equality both go through ObjVerEx, so two wrappers of the same object
			// version collapse to one entry in a HashSet.
			return ObjVerEx.GetHashCode();
		}

		/// <summary>
		/// Is an object equal to this object.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals( object obj )
		{
			var result = false;
			if ( obj is ITrainingObject )
			{
				result = Equals( (ITrainingObject)obj );
			}
			return result;
		}

		/// <summary>
		/// Is an object equal to this object.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals( ITrainingObject other )
		{
			var result = false;
			// Objects of different training types never compare equal, even when they wrap the
			// same vault object.
			if ( GetType() == other.GetType() )
			{
				result = ObjVerEx.Equals( other.ObjVerEx );
			}
			return result;
		}

		/// <summary>
		/// Returns the first definition property def that applies to the target object, the target class, or else any base definition property.
		/// </summary>
		/// <param name="currentVault"></param>
		/// <param name="targetObject"></param>
		/// <param name="targetClass"></param>
		/// <returns></returns>
		public MFIdentifier GetBestPropertyDef( Vault currentVault, ObjVerEx targetObject = null, MFIdentifier targetClass = null )
		{
			// Lookup order: a property the object actually has, then one the target class is
			// associated with, then the first configured property; null only when none is
			// configured.
			if ( targetObject != null )
			{
				foreach ( var propDef in Def.PropertyDef )
				{
					if ( targetObject.HasProperty( propDef ) )
					{
						return propDef;
					}
				}
			}
			if ( targetClass != null )
			{
				foreach ( var propDef in Def.PropertyDef )
				{
					// The class is fetched again for every candidate property, so the cost grows
					// with the number of configured properties.
					foreach ( AssociatedPropertyDef app in currentVault.ClassOperations.GetObjectClass( targetClass.ID ).AssociatedPropertyDefs )
					{
						if ( app.PropertyDef == propDef.ID )
						{
							return propDef;
						}
					}
				}
			}
			if ( Def.PropertyDef.Count > 0 )
			{
				return Def.PropertyDef[0];
			}
			return null;
		}

		/// <summary>
		/// Tests whether the object is valid.
		/// </summary>
		/// <exception cref="Exception">Thrown when the object is not valid.</exception>
		public virtual void Validate()
		{
		}

		/// <summary>
		/// Provides a textual description of this object.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			var name = GetType().Name;
			if ( ObjVerEx != null )
			{
				name += " " + ObjVerEx.ObjVer.ObjVerString();
				name += " " + ObjVerEx.Title;
			}
			return name;
		}

		/// <summary>
		/// Retrieves a related training object of another type.
		/// </summary>
		/// <typeparam name="TRelated"></typeparam>
		/// <param name="objVerEx"></param>
		/// <returns></returns>
		public TRelated GetTrainingObject<TRelated>( ObjVerEx objVerEx ) where TRelated : ITrainingObject
		{
			// Without a cache every call builds a new wrapper, so the same vault object can yield
			// separate instances; they still compare equal.
			if ( Cache == null )
			{
				return TrainingObjectFactory.Create<TRelated>( Conf, objVerEx );
			}
			return Cache.GetTrainingObject<TRelated>( Conf, objVerEx );
		}

		/// <summary>
		/// Loads objects that refer to this object as a property.
		/// </summary>
		/// <typeparam name="T2"></typeparam>
		/// <param name="classes"></param>
		/// <returns></returns>
		protected HashSet<T2> LoadIndirectTrainingObjects<T2>( int[] classes ) where T2 : ITrainingObject
		{
			var result = new HashSet<T2>();
			foreach ( var propDef in Def.PropertyDef )
			{
				// One search runs per configured reference property; an object found through
				// several of them is added only once because the result is a set.
				foreach ( var refObj in new MFSearchBuilder( Vault )
						 .Property( MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeMultiSelectLookup, classes )
						 .References( propDef, ObjVerEx.ID ).FindEx( MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false ) )
				{
					var trainingObj = GetTrainingObject<T2>( refObj );
					if ( trainingObj == null )
					{
						// A referring object that cannot be wrapped as the requested type stops
						// the whole load instead of being skipped.
						throw new Exception( string.Format( TextResources.ObjectNotTrainingObject, refObj.ToString( true ) ) );
					}
					result.Add( trainingObj );
				}
			}
			return result;
		}

		/// <summary>
		/// Gets direct reference objects that match the criteria.
		/// </summary>
		/// <typeparam name="T2"></typeparam>
		/// <param name="defs"></param>
		/// <returns></returns>
		protected HashSet<T2> LoadDirectTrainingObjects<T2>( params TrainingObjectDefinition[] defs ) where T2 : ITrainingObject
		{
			var result = new HashSet<T2>();
			foreach ( var def in defs )
			{
				foreach ( var propDef in def.PropertyDef )
				{
					foreach ( var propObj in ObjVerEx.GetDirectReferences( propDef ) )
					{
						T2 propTrainingObj;
						try
						{
							propTrainingObj = GetTrainingObject<T2>( propObj );
						}
						catch ( Exception ex )
						{
							var propObjDesc = string.Format( "({0}-{1})", propObj.Type, propObj.ID );
							// A reference to a destroyed object is only logged as a warning and
							// skipped; any other load failure is rethrown with the referring
							// object named.
							if ( ex.IsCyviRelNotFoundError() )
							{
								var deletedPropItem = Vault.ValueListItemOperations.GetValueListItemByID( propObj.Type, propObj.ID );
								if ( deletedPropItem != null && deletedPropItem.Deleted )
								{
									SysUtils.ReportToEventLog( string.Format( TextResources.ReferencedObjectDestroyed, propObjDesc, ObjVerEx.ToString() ), EventLogEntryType.Warning );
									continue;
								}
							}
							throw new Exception( string.Format( TextResources.ReferencedObjectNotLoaded, propObjDesc, ObjVerEx.ToString() ), ex );
						}
						if ( propTrainingObj != null )
						{
							result.Add( propTrainingObj );
						}
						else
						{
							// A reference that resolves to something other than a training object
							// is logged and left out rather than failing the load.
							SysUtils.ReportToEventLog( string.Format( TextResources.ReferencedObjectNotTrainingObject, propObj.ToString(), ObjVerEx.ToString() ), EventLogEntryType.Warning );
						}
					}
				}
			}
			return result;
		}
	}
}

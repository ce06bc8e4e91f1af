// Stand-in for the application framework (CyviRel.VAF): builders of property values and of searches, on top of the
// CyviRelAPI objects and the vault's search.
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.VAF.Configuration;
using CyviRelAPI;

namespace CyviRel.VAF.Common
{
	/// <summary>
	/// Builds property values (for creating objects or setting properties).
	/// </summary>
	public class MFPropertyValuesBuilder
	{
		public MFPropertyValuesBuilder(Vault vault, PropertyValues values = null)
		{
			Vault = vault;
			Values = values != null ? values.Clone() : new PropertyValues();
		}

		public Vault Vault { get; }

		/// <summary>
		/// The values built.
		/// </summary>
		public PropertyValues Values { get; }

		private int Resolve(MFIdentifier propertyDef)
		{
			if (propertyDef == null)
				throw new ArgumentNullException(nameof(propertyDef));
			if (!propertyDef.IsResolved && !propertyDef.IsID)
				propertyDef.Resolve(Vault, typeof(PropertyDef), true);
			return propertyDef.ID;
		}

		/// <summary>
		/// Sets a property (replacing an earlier value).
		/// </summary>
		public MFPropertyValuesBuilder Add(MFIdentifier propertyDef, MFDataType dataType, object value)
		{
			var pv = new PropertyValue();
			pv.PropertyDef = Resolve(propertyDef);
			ObjVerEx.SetTypedValue(pv.TypedValue, dataType, value);
			Values.SetProperty(pv);
			return this;
		}

		public MFPropertyValuesBuilder Add(PropertyValue propertyValue)
		{
			if (propertyValue != null)
				Values.SetProperty(propertyValue);
			return this;
		}

		public MFPropertyValuesBuilder SetProperty(MFIdentifier propertyDef, MFDataType dataType, object value)
		{
			return Add(propertyDef, dataType, value);
		}

		public MFPropertyValuesBuilder SetClass(MFIdentifier objectClass)
		{
			if (!objectClass.IsResolved && !objectClass.IsID)
				objectClass.Resolve(Vault, typeof(ObjectClass), true);
			return Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, objectClass.ID);
		}

		/// <summary>
		/// Sets the name: the class's name property when a class is given, else "Name or title".
		/// </summary>
		public MFPropertyValuesBuilder SetTitle(string title, MFIdentifier objectClass = null)
		{
			int nameProperty = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle;
			if (objectClass != null)
			{
				if (!objectClass.IsResolved && !objectClass.IsID)
					objectClass.Resolve(Vault, typeof(ObjectClass), true);
				nameProperty = Vault.ClassOperations.GetObjectClass(objectClass.ID).NamePropertyDef;
			}
			return Add(nameProperty, MFDataType.MFDatatypeText, title);
		}

		public MFPropertyValuesBuilder SetWorkflowState(object workflow, object state = null)
		{
			return SetWorkflowState(MFIdentifier.From(workflow), MFIdentifier.From(state));
		}

		public MFPropertyValuesBuilder SetWorkflowState(MFIdentifier workflow, MFIdentifier state = null)
		{
			if (workflow != null)
			{
				if (!workflow.IsResolved && !workflow.IsID)
					workflow.Resolve(Vault, typeof(Workflow), true);
				Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, MFDataType.MFDatatypeLookup, workflow.ID);
			}
			if (state != null)
			{
				if (!state.IsResolved && !state.IsID)
					state.Resolve(Vault, typeof(State), true);
				Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState, MFDataType.MFDatatypeLookup, state.ID);
			}
			else if (workflow != null)
			{
				// No state: the server puts the object in the workflow's first state.
				Remove((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefState);
			}
			return this;
		}

		/// <summary>
		/// Sets a lookup property to one object (of the given version when exactVersion).
		/// </summary>
		public MFPropertyValuesBuilder SetLookup(MFIdentifier propertyDef, ObjVer objVer, bool exactVersion = false)
		{
			return SetLookup(propertyDef, objVer.ID, exactVersion ? objVer.Version : -1);
		}

		public MFPropertyValuesBuilder SetLookup(MFIdentifier propertyDef, int item, int version = -1)
		{
			int id = Resolve(propertyDef);
			var dataType = Vault.PropertyDefOperations.GetPropertyDef(id).DataType;
			var lookup = new Lookup { Item = item, Version = version };
			if (dataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var lookups = new Lookups();
				lookups.Add(-1, lookup);
				return Add(id, dataType, lookups);
			}
			return Add(id, MFDataType.MFDatatypeLookup, lookup);
		}

		/// <summary>
		/// Adds an item to a multi-select lookup property (unless there already).
		/// </summary>
		public bool AddLookup(MFIdentifier propertyDef, int item, int version = -1)
		{
			int id = Resolve(propertyDef);
			var existing = Values.GetProperty(id);
			var lookups = existing == null || existing.TypedValue.IsNULL() ? new Lookups()
				: existing.TypedValue.DataType == MFDataType.MFDatatypeLookup ? Single(existing.TypedValue.GetValueAsLookup())
				: existing.TypedValue.GetValueAsLookups();
			if (lookups.Cast<Lookup>().Any(l => l.Item == item))
				return false;
			lookups.Add(-1, new Lookup { Item = item, Version = version });
			Add(id, MFDataType.MFDatatypeMultiSelectLookup, lookups);
			return true;
		}

		public bool AddLookup(MFIdentifier propertyDef, ObjVer objVer, bool exactVersion = false)
		{
			return AddLookup(propertyDef, objVer.ID, exactVersion ? objVer.Version : -1);
		}

		private static Lookups Single(Lookup lookup)
		{
			var lookups = new Lookups();
			lookups.Add(-1, lookup);
			return lookups;
		}

		/// <summary>
		/// Removes a property.
		/// </summary>
		public bool Remove(MFIdentifier propertyDef)
		{
			if (propertyDef == null)
				return false;
			if (!propertyDef.IsResolved && !propertyDef.IsID)
				propertyDef.Resolve(Vault, typeof(PropertyDef), false);
			int index = propertyDef.ID < 0 ? -1 : Values.IndexOf(propertyDef.ID);
			if (index < 1)
				return false;
			Values.Remove(index);
			return true;
		}

		public bool Contains(MFIdentifier propertyDef)
		{
			return Values.GetProperty(propertyDef) != null;
		}

		/// <summary>
		/// Removes the properties the server maintains.
		/// </summary>
		public MFPropertyValuesBuilder RemoveSystemProperties()
		{
			Values.RemoveSystemProperties();
			return this;
		}

		/// <summary>
		/// Copies a property's value from the object (removes it here if the object does not have it).
		/// </summary>
		public MFPropertyValuesBuilder CopyFrom(ObjVerEx source, MFIdentifier propertyDef)
		{
			int id = source.ResolvePropertyDef(propertyDef);
			var pv = source.GetProperty(id);
			if (pv == null)
				Remove(id);
			else
				Values.SetProperty(pv.Clone());
			return this;
		}

		public MFPropertyValuesBuilder CopyFrom(ObjVerEx source, params object[] propertyDefs)
		{
			foreach (var propertyDef in propertyDefs ?? new object[0])
				CopyFrom(source, MFIdentifier.From(propertyDef));
			return this;
		}

		public MFPropertyValuesBuilder CopyFrom(ObjVerEx source, IEnumerable<MFIdentifier> propertyDefs)
		{
			foreach (var propertyDef in propertyDefs ?? Enumerable.Empty<MFIdentifier>())
				CopyFrom(source, propertyDef);
			return this;
		}

		/// <summary>
		/// Sets "single file document".
		/// </summary>
		public MFPropertyValuesBuilder SetSFD(bool singleFile)
		{
			return Add((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefSingleFileObject, MFDataType.MFDatatypeBoolean, singleFile);
		}

		/// <summary>
		/// Sets a property to a typed value.
		/// </summary>
		public MFPropertyValuesBuilder Add(MFIdentifier propertyDef, TypedValue value)
		{
			var pv = new PropertyValue();
			pv.PropertyDef = Resolve(propertyDef);
			pv.TypedValue = value;
			Values.SetProperty(pv);
			return this;
		}

		public MFPropertyValuesBuilder CopyFrom(ObjVerEx source, IEnumerable<int> propertyDefs)
		{
			foreach (var id in propertyDefs ?? Enumerable.Empty<int>())
				CopyFrom(source, id);
			return this;
		}
	}

	/// <summary>
	/// Builds a search by conditions and runs it.
	/// </summary>
	public class MFSearchBuilder
	{
		public MFSearchBuilder(Vault vault, SearchConditions conditions = null)
		{
			Vault = vault;
			Conditions = conditions != null ? conditions.Clone() : new SearchConditions();
		}

		/// <summary>
		/// A search that starts with the conditions of an exported search string.
		/// </summary>
		public MFSearchBuilder(Vault vault, string exportedSearchString)
			: this(vault, (SearchConditions)null)
		{
			if (!string.IsNullOrWhiteSpace(exportedSearchString))
				Conditions.AppendFromExportedSearchString(exportedSearchString);
		}

		public Vault Vault { get; }

		public SearchConditions Conditions { get; }

		private MFSearchBuilder AddCondition(Expression expression, MFConditionType conditionType, TypedValue value)
		{
			var condition = new SearchCondition();
			condition.Set(expression, conditionType, value);
			Conditions.Add(-1, condition);
			return this;
		}

		private static TypedValue Value(MFDataType dataType, object value)
		{
			// Several items for a lookup: the condition matches any of them.
			if (dataType == MFDataType.MFDatatypeLookup && value is IEnumerable<int>)
				dataType = MFDataType.MFDatatypeMultiSelectLookup;
			var tv = new TypedValue();
			ObjVerEx.SetTypedValue(tv, dataType, value);
			return tv;
		}

		private int ResolveProperty(MFIdentifier propertyDef)
		{
			if (!propertyDef.IsResolved && !propertyDef.IsID)
				propertyDef.Resolve(Vault, typeof(PropertyDef), true);
			return propertyDef.ID;
		}

		/// <summary>
		/// Deleted (true) or not deleted (false) objects.
		/// </summary>
		public MFSearchBuilder Deleted(bool deleted)
		{
			var expression = new Expression();
			expression.SetStatusValueExpression(MFStatusType.MFStatusTypeDeleted);
			return AddCondition(expression, MFConditionType.MFConditionTypeEqual, Value(MFDataType.MFDatatypeBoolean, deleted));
		}

		public MFSearchBuilder ObjType(MFIdentifier objType)
		{
			if (!objType.IsResolved && !objType.IsID)
				objType.Resolve(Vault, typeof(ObjType), true);
			var expression = new Expression();
			expression.SetStatusValueExpression(MFStatusType.MFStatusTypeObjectTypeID);
			return AddCondition(expression, MFConditionType.MFConditionTypeEqual, Value(MFDataType.MFDatatypeLookup, objType.ID));
		}

		public MFSearchBuilder Class(MFIdentifier objectClass)
		{
			if (!objectClass.IsResolved && !objectClass.IsID)
				objectClass.Resolve(Vault, typeof(ObjectClass), true);
			return Property((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, objectClass.ID);
		}

		/// <summary>
		/// The property has the value (for multi-select lookups: any of the items).
		/// </summary>
		public MFSearchBuilder Property(MFIdentifier propertyDef, MFDataType dataType, object value, MFConditionType conditionType = MFConditionType.MFConditionTypeEqual)
		{
			var expression = new Expression();
			expression.SetPropertyValueExpression(ResolveProperty(propertyDef), MFParentChildBehavior.MFParentChildBehaviorNone);
			return AddCondition(expression, conditionType, Value(dataType, value));
		}

		public MFSearchBuilder Property(MFIdentifier propertyDef, TypedValue value, MFConditionType conditionType = MFConditionType.MFConditionTypeEqual)
		{
			var expression = new Expression();
			expression.SetPropertyValueExpression(ResolveProperty(propertyDef), MFParentChildBehavior.MFParentChildBehaviorNone);
			return AddCondition(expression, conditionType, value);
		}

		/// <summary>
		/// The property has a value.
		/// </summary>
		public MFSearchBuilder PropertyNotMissing(MFIdentifier propertyDef)
		{
			int id = ResolveProperty(propertyDef);
			var dataType = Vault.PropertyDefOperations.GetPropertyDef(id).DataType;
			var tv = new TypedValue();
			tv.SetValueToNULL(dataType);
			var expression = new Expression();
			expression.SetPropertyValueExpression(id, MFParentChildBehavior.MFParentChildBehaviorNone);
			return AddCondition(expression, MFConditionType.MFConditionTypeNotEqual, tv);
		}

		/// <summary>
		/// A status value.
		/// </summary>
		public MFSearchBuilder Status(MFStatusType statusType, MFDataType dataType, object value, MFConditionType conditionType = MFConditionType.MFConditionTypeEqual)
		{
			var expression = new Expression();
			expression.SetStatusValueExpression(statusType);
			return AddCondition(expression, conditionType, Value(dataType, value));
		}

		/// <summary>
		/// The lookup property refers to the object.
		/// </summary>
		public MFSearchBuilder References(MFIdentifier propertyDef, int objectId)
		{
			int id = ResolveProperty(propertyDef);
			var dataType = Vault.PropertyDefOperations.GetPropertyDef(id).DataType;
			return Property(id, dataType == MFDataType.MFDatatypeMultiSelectLookup ? dataType : MFDataType.MFDatatypeLookup, objectId);
		}

		public MFSearchBuilder References(MFIdentifier propertyDef, MFIdentifier target)
		{
			return References(propertyDef, target.ObjID?.ID ?? target.ID);
		}

		public MFSearchBuilder References(MFIdentifier propertyDef, ObjVerEx target)
		{
			return References(propertyDef, target.ID);
		}

		/// <summary>
		/// The lookup property refers to the exact object version.
		/// </summary>
		public MFSearchBuilder ReferencesExactVersion(MFIdentifier propertyDef, ObjVer target)
		{
			int id = ResolveProperty(propertyDef);
			var dataType = Vault.PropertyDefOperations.GetPropertyDef(id).DataType;
			var lookup = new Lookup { ObjectType = target.Type, Item = target.ID, Version = target.Version };
			var tv = new TypedValue();
			if (dataType == MFDataType.MFDatatypeMultiSelectLookup)
			{
				var lookups = new Lookups();
				lookups.Add(-1, lookup);
				tv.SetValueToMultiSelectLookup(lookups);
			}
			else
			{
				tv.SetValueToLookup(lookup);
			}
			return Property(id, tv);
		}

		/// <summary>
		/// Some lookup property refers to the object.
		/// </summary>
		public MFSearchBuilder ReferencesWithAnyProperty(ObjVerEx target)
		{
			referencesAny = target;
			return this;
		}

		public MFSearchBuilder ReferencesWithAnyProperty(ObjVer target)
		{
			return ReferencesWithAnyProperty(new ObjVerEx(Vault, target));
		}

		private ObjVerEx referencesAny;

		/// <summary>
		/// Not the object.
		/// </summary>
		public MFSearchBuilder NotObject(ObjID objID)
		{
			return NotObject(objID.ID, objID.Type);
		}

		public MFSearchBuilder NotObject(int objectId, int objType = -1)
		{
			excluded.Add(Tuple.Create(objType, objectId));
			return this;
		}

		private readonly List<Tuple<int, int>> excluded = new List<Tuple<int, int>>();

		/// <summary>
		/// Runs the search.
		/// </summary>
		/// <param name="maxResults">0: no limit.</param>
		public ObjectVersions Find(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone, bool sortResults = false, int maxResults = 0, int timeoutSeconds = 60)
		{
			var results = Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(Conditions, flags, sortResults, maxResults, timeoutSeconds);
			var kept = new ObjectVersions();
			foreach (ObjectVersion version in results)
			{
				if (excluded.Any(e => e.Item2 == version.ObjVer.ID && (e.Item1 < 0 || e.Item1 == version.ObjVer.Type)))
					continue;
				if (referencesAny != null && !RefersTo(version, referencesAny))
					continue;
				kept.Add(-1, version);
				if (maxResults > 0 && kept.Count >= maxResults)
					break;
			}
			return kept;
		}

		private bool RefersTo(ObjectVersion version, ObjVerEx target)
		{
			var properties = Vault.ObjectPropertyOperations.GetProperties(version.ObjVer, false);
			foreach (PropertyValue pv in properties)
			{
				if (pv.TypedValue.IsNULL())
					continue;
				if (pv.TypedValue.DataType == MFDataType.MFDatatypeLookup)
				{
					var l = pv.TypedValue.GetValueAsLookup();
					if (l.Item == target.ID && l.ObjectType == target.Type)
						return true;
				}
				else if (pv.TypedValue.DataType == MFDataType.MFDatatypeMultiSelectLookup)
				{
					if (pv.TypedValue.GetValueAsLookups().Cast<Lookup>().Any(l => l.Item == target.ID && l.ObjectType == target.Type))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs the search; the results as ObjVerEx.
		/// </summary>
		public List<ObjVerEx> FindEx(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone, bool sortResults = false, int maxResults = 0, int timeoutSeconds = 60)
		{
			return Find(flags, sortResults, maxResults, timeoutSeconds).Cast<ObjectVersion>().Select(v => new ObjVerEx(Vault, v)).ToList();
		}

		/// <summary>
		/// The first result, or null.
		/// </summary>
		public ObjVerEx FindOneEx(MFSearchFlags flags = MFSearchFlags.MFSearchFlagNone)
		{
			return FindEx(flags, false, 1).FirstOrDefault();
		}
	}
}

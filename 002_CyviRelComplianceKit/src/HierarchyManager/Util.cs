/*
 * Helpers for hierarchy rules that look up related objects, match workflow transitions and check
 * state conditions. GetRelatedObjectList finds a rule's targets either by reading a lookup
 * property or by searching for objects that reference the source.
 * AreSourceSiblingsInAcceptableState uses the same lookup in the other direction. The workflow
 * collections read here are indexed from 1.
 */
using CyviRel.ComplianceKit.Common;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CyviRel.ComplianceKit.HierarchyManager
{
	public static class Util
	{
		/// <summary>
		/// Returns the first transition with the given ID that starts from fromState. A transition
		/// with the right ID but another start state does not match.
		/// </summary>
		internal static bool IsTransitionAvailable(StateTransitions transitions, int transitionId, int fromState, out StateTransition foundTransition)
		{
			if (transitions == null)
			{
				throw new ArgumentNullException(nameof(transitions));
			}

			for (int i = 1; i <= transitions.Count; ++i)
			{
				if (transitions[i].ID == transitionId && transitions[i].FromState == fromState)
				{
					foundTransition = transitions[i];
					return true;
				}
			}

			foundTransition = null;
			return false;
		}

        internal static bool AreSourceSiblingsInAcceptableState(Vault vault, ObjVerEx targetObj, HierarchyRule hierarchyRule, TransitionRule transitionRule)
        {
            // Flips the configured side of the property, so that from the target the lookup finds
            // the objects on the triggering side, that is, the target's sources and their
            // siblings.
            bool isRelationshipPropertyAtTriggeringObject = transitionRule.RelationshipPropertyLocation != TransitionRule.RelationshipPropertyPlacement.TriggeringObject;

			int count;
			List<ObjVerEx> siblings = GetRelatedObjectList(
                vault, 
                targetObj, 
                transitionRule.RelationshipProperty, 
                isRelationshipPropertyAtTriggeringObject, 
                hierarchyRule.RuleName, 
                transitionRule.TransitionRuleName, 
                out count,
                transitionRule.ProcessSpecificVersionLinks);

            // A null list comes only from a count-only lookup, and it is treated as not
            // acceptable.
            if (siblings == null)
                return false;

			foreach (var sibling in siblings)
            {
                // Only related objects in the hierarchy rule's triggering workflow are checked;
                // others never block. One such sibling outside an acceptable state makes the
                // result false.
                if (sibling.Workflow == hierarchyRule.TriggeringWorkflow.ID)
                {
                    if (transitionRule.ProcessSpecificVersionLinks && !sibling.IsLatestVersion)
						sibling.Refresh();

					if (!hierarchyRule.IsInAcceptableState(sibling))
						return false;
                }
			}
			
			return true;
		}

		/// <summary>
		/// Looks up targetState among the states and tests its pre-conditions. An unknown state
		/// gives false, as does a failed condition.
		/// </summary>
		internal static bool IsPreConditionsOk(ObjVerEx targetObj, StatesAdmin states, int targetState)
        {
            for (int i = 1; i <= states.Count; ++i)
            {
                if (states[i].ID == targetState)
                {
                    if (!states[i].Preconditions.PropertyConditionsDefinition.IsMatch(targetObj, false))
                        break;

                    return true;
                }
            }

            return false;
        }

		internal static bool IsPostConditionsOk(ObjVerEx targetObj, StatesAdmin states)
        {
            // An object with no state, or state 0, has no post-conditions to meet and passes.
            if (targetObj.State <= 0)
                return true;

            for (int i = 1; i <= states.Count; ++i)
            {
                if (states[i].ID == targetObj.State)
                {
                    if (!states[i].Postconditions.PropertyConditionsDefinition.IsMatch(targetObj, false))
                        break;

                    return true;
                }
            }

			return false;
        }

        /// <summary>
        /// resultsCount is always set. With countOnly the method returns null after counting,
        /// except on the empty-result paths, which return an empty list.
        /// </summary>
        internal static List<ObjVerEx> GetRelatedObjectList(Vault vault, ObjVerEx sourceObj, MFIdentifier relationshipProperty, bool isRelationshipPropertyAtTriggeringObject, string hierarchyRuleName, string innerRuleName, out int resultsCount, bool acceptRelationToPriorVersion = true, bool countOnly = false, bool relaxed = false)
		{
			if (!isRelationshipPropertyAtTriggeringObject)
			{
				var propertyDef = vault.PropertyDefOperations.GetPropertyDef(relationshipProperty);
				// A searched property must point at the source's object type; otherwise the lookup
				// can never match it.
				if (propertyDef.ValueList != sourceObj.Type)
				{
					if (relaxed)
					{
						resultsCount = 0;
						return new List<ObjVerEx>();
					}
					else
					{
						var objType = vault.ObjectTypeOperations.GetObjectType(sourceObj.Type);

						throw new Exception(string.Format(Resources.TextResources.HierarchyManager_Error_InvalidRelationshipPropertyContent, innerRuleName, hierarchyRuleName, propertyDef.Name, objType.NameSingular));
					}
				}

				var searchBuilder = new MFSearchBuilder(vault);

				searchBuilder.Deleted(false);

				// With acceptRelationToPriorVersion, a reference to any version of the source
				// counts; otherwise only references to this exact version are found.
				if (acceptRelationToPriorVersion)
					searchBuilder.References(relationshipProperty, new MFIdentifier(sourceObj.ObjID));
				else
					searchBuilder.ReferencesExactVersion(relationshipProperty, sourceObj.ObjVer);

				// The count comes from a separate count query, so it is set even when countOnly
				// skips loading the objects.
				resultsCount = vault.ObjectSearchOperations.GetObjectCountInSearch(searchBuilder.Conditions, MFSearchFlags.MFSearchFlagNone);

				if (!countOnly)
				{
					return searchBuilder.FindEx(MFSearchFlags.MFSearchFlagDisableRelevancyRanking, false, 0, 60);
                }
            }
            else
            {
				var propValue = sourceObj.GetProperty(relationshipProperty);

				// A missing or empty property value gives zero targets instead of an error.
				if (propValue == null || propValue.Value == null || propValue.Value.IsNULL())
					{
						resultsCount = 0;
						return new List<ObjVerEx>();
					}

					Lookups lookups = propValue.Value.GetValueAsLookups();

                    resultsCount = lookups.Count;

                    if (!countOnly)
                    {
                        return lookups.ToObjVerExs(vault);
                    }
            }

            return null;
		}

		/// <summary>
		/// Returns null when the id string cannot be parsed or the object is not found. Any other
		/// error is rethrown.
		/// </summary>
		internal static ObjVerEx GetExistingObject(Vault vault, string objectIdString)
		{
			try
			{
				var objVerEx = ObjVerEx.Parse(vault, objectIdString);

				// Loading here makes a missing object fail inside the try, where a not-found error
				// becomes null.
				objVerEx.EnsureLoaded();

				return objVerEx;

			}
			catch (ArgumentException)
			{
				// id string couldn't be parsed into valid object

				return null;
			}
			catch (Exception e)
			{
				if (MFUtils.IsCyviRelNotFoundError(e))
					return null;

				throw;
			}
		}
    }
}

using System;
using CyviRelAPI;
using Xunit;

namespace CyviRel.ComplianceKit.Tests
{
	/// <summary>
	/// Object 1 is the parent, and objects 2 and 3 are its children, with 3 shown as "Child B".
	/// Children start in state 1031 and move to 1032 when closed.
	/// </summary>
	public class HierarchyManagerTests
	{
		private const string ModuleKey = "M-Files.ComplianceKit.HierarchyManager";

		[Fact]
		public void ApprovingTheParentClosesItsChildrenInTheCheckIn()
		{
			var test = Start(processAsync: false);

			// When processing is synchronous, the children move within the parent's own
			// transition.
			Approve(test.Vault.AsUser(1));

			Assert.Equal(1032, State(test.Vault, 2));
			Assert.Equal(1032, State(test.Vault, 3));
		}

		[Fact]
		public void ApprovingTheParentQueuesTheChildrenTransitionsWhenAsynchronous()
		{
			var test = Start(processAsync: true);

			Approve(test.Vault.AsUser(1));
			// When processing is asynchronous, the children stay put and the parent is queued
			// until the tasks run.
			Assert.Equal(1031, State(test.Vault, 2));
			Assert.Contains("0-1", test.Execute("HierarchyManager.GetQueuedOperations"));
			Assert.Contains("queued: 0-1", test.Execute("GetStatusDashboard", ModuleKey));

			test.RunTasks();

			Assert.Equal(1032, State(test.Vault, 2));
			Assert.Equal(1032, State(test.Vault, 3));
			// The parent is released once every queued transition has succeeded.
			Assert.False(test.Vault.ObjectOperations.IsObjectCheckedOut(Parent, false));
			Assert.Equal("[]", test.Execute("HierarchyManager.GetQueuedOperations"));
		}

		[Fact]
		public void ABlockedChildPreventsTheApproval()
		{
			var test = Start(processAsync: false, new object[]
			{
				new
				{
					PreventionRuleName = "No blocked children",
					ErrorMessageText = new { Default = "A child is blocked." },
					RelationshipPropertyLocation = 1,
					RelationshipProperty = "HM.Property.Children",
					PreventingConditions = new[] { new { Expression = new { PropertyDef = "HM.Property.Blocked" }, TypedValue = new { DataType = "MFDatatypeBoolean", Value = true } } }
				}
			});
			SetBlocked(test.Vault, 3, true);

			// The prevention rule rejects the parent's transition and names the blocking child.
			// Neither the parent nor any child changes state.
			var error = Assert.ThrowsAny<Exception>(() => Approve(test.Vault.AsUser(1)));

			Assert.Contains("A child is blocked.", error.Message);
			Assert.Contains("Child B", error.Message);
			Assert.Equal(1011, State(test.Vault, 1));
			Assert.Equal(1031, State(test.Vault, 2));
		}

		[Fact]
		public void AFailedTransitionIsRecordedAndRetried()
		{
			var test = Start(processAsync: true);
			SetBlocked(test.Vault, 3, true);

			// Without a prevention rule the approval goes through. Closing Child B then fails,
			// while Child 2 still closes.
			Approve(test.Vault.AsUser(1));
			test.RunTasks();

			Assert.Equal(1032, State(test.Vault, 2));
			Assert.Equal(1031, State(test.Vault, 3));
			Assert.Contains("Child B", test.Execute("HierarchyManager.GetFailedTransitions"));
			Assert.Contains("Child B", test.Execute("HierarchyManager.GetTaskPaneConfig"));
			// The parent stays checked out while a failure is pending for it.
			Assert.True(test.Vault.ObjectOperations.IsObjectCheckedOut(Parent, false));
			Assert.Contains("Triggered object: 0-3", test.Execute("GetStatusDashboard", ModuleKey));

			SetBlocked(test.Vault, 3, false);
			// Retry is addressed by the parent, not by the failed child.
			test.Execute("HierarchyManager.RetryFailedTransitions", "0-1");
			test.RunTasks();

			Assert.Equal(1032, State(test.Vault, 3));
			Assert.DoesNotContain("Child B", test.Execute("HierarchyManager.GetFailedTransitions"));
			Assert.False(test.Vault.ObjectOperations.IsObjectCheckedOut(Parent, false));
		}

		[Fact]
		public void AnAbandonedFailureIsRemovedAndTheParentReleased()
		{
			var test = Start(processAsync: true);
			SetBlocked(test.Vault, 3, true);
			Approve(test.Vault.AsUser(1));
			test.RunTasks();

			// Abandoning drops the failure and releases the parent, but leaves the child in its
			// old state.
			test.Execute("HierarchyManager.AbandonFailedTransition", "0-1");
			test.RunTasks();

			Assert.Equal("[]", test.Execute("HierarchyManager.GetFailedTransitions"));
			Assert.False(test.Vault.ObjectOperations.IsObjectCheckedOut(Parent, false));
			Assert.Equal(1031, State(test.Vault, 3));
		}

		[Fact]
		public void ClearingForgetsTheFailures()
		{
			var test = Start(processAsync: true);
			SetBlocked(test.Vault, 3, true);
			Approve(test.Vault.AsUser(1));
			test.RunTasks();

			// User 2 may not clear the list, and the refused attempt must leave the recorded
			// failures in place.
			Assert.ThrowsAny<UnauthorizedAccessException>(() => test.Vault.AsUser(2).ExtensionMethodOperations.ExecuteVaultExtensionMethod("HierarchyManager.ClearFailedTransitions", "[]"));
			Assert.Contains("Child B", test.Execute("HierarchyManager.GetFailedTransitions"));

			test.Execute("HierarchyManager.ClearFailedTransitions");

			Assert.Equal("[]", test.Execute("HierarchyManager.GetFailedTransitions"));
		}

		private static TestApplication Start(bool processAsync, object[] preventionRules = null)
		{
			return TestApplication.Start("HierarchyManager.json").Configure(ModuleKey, new
			{
				Enabled = true,
				FailedTransitionsCaption = new { Default = "Failed transitions" },
				ContextMenuCaption = new { Default = "Hierarchy" },
				HierarchyRules = new[]
				{
					new
					{
						RuleName = "Approve parent",
						TriggeringWorkflow = "HM.Workflow.Parent",
						TriggeringStateTransitions = new[] { "HM.Transition.Approve" },
						PreventionRules = preventionRules ?? new object[0],
						TransitionRules = new[]
						{
							new
							{
								TransitionRuleName = "Close children",
								RelationshipPropertyLocation = 1,
								RelationshipProperty = "HM.Property.Children",
								TriggeredObjectWorkflow = "HM.Workflow.Child",
								TriggeredTransitions = new[] { "HM.Transition.Close" },
								ProcessAsync = processAsync
							}
						}
					}
				}
			});
		}

		private static readonly ObjID Parent = new ObjID { Type = 0, ID = 1 };

		private static void SetBlocked(Vault vault, int id, bool blocked)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = id }, false, false);
			var value = new PropertyValue { PropertyDef = 1002 };
			value.TypedValue.SetValue(MFDataType.MFDatatypeBoolean, blocked);
			vault.ObjectPropertyOperations.SetProperty(objVer, value);
		}

		private static void Approve(Vault vault)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = 1 }, false, false);
			vault.ObjectPropertyOperations.SetWorkflowStateTransition(objVer, 101, 1021);
		}

		private static int State(Vault vault, int id)
		{
			var objVer = vault.ObjectOperations.GetLatestObjVer(new ObjID { Type = 0, ID = id }, false, false);
			return vault.ObjectPropertyOperations.GetProperty(objVer, 39).TypedValue.GetLookupID();
		}
	}
}

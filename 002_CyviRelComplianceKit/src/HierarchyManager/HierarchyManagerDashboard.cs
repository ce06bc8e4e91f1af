  /*
   * Builds the hierarchy manager's status dashboard out of nested HTML lists made with ListItem,
   * BeginList and EndList. The dashboard draws on two sources: the task queue's queued, running
   * and finished tasks, and the failed transitions held in named value storage. An errors panel
   * with a retry command is added only when failures exist. JobItem wraps a processing job: it
   * counts processed, skipped and failed targets in a JobStatusData and pushes that status to the
   * job as JSON. The dashboard reads that JSON back from the running task to show progress, and
   * JobStatusData trims its error list whenever it is serialized.
   */
  using CyviRel.ComplianceKit.Common;
  using CyviRel.ComplianceKit.Resources;
  using CyviRel.VAF.AppTasks;
  using CyviRel.VAF.Common;
  using CyviRel.VAF.Configuration;
  using CyviRel.VAF.Configuration.Domain.Dashboards;
  using CyviRelAPI;
  using Newtonsoft.Json.Linq;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Text.RegularExpressions;

  namespace CyviRel.ComplianceKit.HierarchyManager
  {
      public class HierarchyManagerDashboard
      {
          public static void CustomizeDashboard(HierarchyManagerModule module, StatusDashboard dashboard)
          {
              // Ongoing operations.
              var dashboardPanel = new DashboardPanel();
              dashboard.Contents.Add(dashboardPanel);
              dashboardPanel.Title = TextResources.HierarchyManager_Dashboard_AsyncOpsTitle;
              dashboardPanel.InnerContent = GetDashboardOperationsContent(module.TaskManager);

              // This returns null when storage holds no failed transitions, and in that case no
              // errors panel is added.
              var failuresContent = GetDashboardErrorsContent(module.RuleExecutor);
              // check for errors
              if (failuresContent != null)
              {
                  var errorsPanel = new DashboardPanel();
                  dashboard.Contents.Add(errorsPanel);
                  errorsPanel.Title = TextResources.HierarchyManager_Dashboard_ErrorsTitle;
                  errorsPanel.Commands = new List<DashboardCommand>()
                  {
                      new DashboardDomainCommand()
                      {
                          Title = TextResources.HierarchyManager_Dashboard_RetryCommand,
                          DomainCommandID = "HierarchyManager.RetryFailedTransitionsAdmin",
                          Style = DashboardCommandStyle.Negative,
                          Attributes = { { "style", "float:right; min-width: 100px;" } }
                      }
                  };
                  errorsPanel.InnerContent = failuresContent;
              }

              // The dashboard asks to be refreshed at this interval, so the queue, history and
              // failure listings stay current while the page is open.
              dashboard.RefreshInterval = 15;
          }

          /// <summary>
          /// Maps the nesting level to a bullet style and top margin: 0 gives no bullet and 6px, 1
          /// gives square and 6px, 2 gives circle and 4px, and any other level gives initial and
          /// 2px. Content is HTML-encoded unless noEncoding is true, in which case the caller must
          /// already have encoded every untrusted part.
          /// </summary>
          private static string ListItem(int level, string content, bool noEncoding = false)
          {
              int paddingTop;
              string listType;
              switch (level)
              {
                  case 0:
                      paddingTop = 6;
                      listType = "none";
                      break;
                  case 1:
                      paddingTop = 6;
                      listType = "square";
                      break;
                  case 2:
                      paddingTop = 4;
                      listType = "circle";
                      break;
                  default:
                      // We don't support deeper levels.
                      paddingTop = 2;
                      listType = "initial";
                      break;
              }

              return string.Format("<li style=\"list-style:{0};margin-top:{1}px;\">", listType, paddingTop) + (
                  noEncoding ? content : ComplianceKitDomainHelper.HtmlEncode(content)) + "</li>";
          }

          /// <summary>
          /// Level 0 opens a top-level section with no left padding and a wider bottom margin to
          /// separate sections; every other level uses tight margins. Each call must be closed by
          /// one EndList.
          /// </summary>
          private static string BeginList(int level = 1)
          {
              if (level == 0)
              {
                  return "<ul style=\"padding-left:0; margin-bottom:1.3em;\">";
              }

              return "<ul style=\"margin-top:0; margin-bottom:0.3em;\">";
          }

          private static string EndList { get => "</ul>"; }

          /// <summary>
          /// Finished tasks are those in the pending-monitoring state. The result is one outer list
          /// holding three sections: Activity (the running task and its progress), Queue (count and
          /// ids of the queued triggering objects) and History (up to three most recently finished
          /// objects).
          /// </summary>
          private static IDashboardContent GetDashboardOperationsContent(TaskManager taskManager)
          {
              string ret = string.Empty;

              List<TaskInfo<HierarchyManagerTaskDirective>> tasks = new TaskQuery()
                  .Queue("HierarchyManager.StateTransitionRuleTasks")
                  .TaskState(MFTaskState.MFTaskState_Queued, MFTaskState.MFTaskState_Running, MFTaskState.MFTaskState_MFTaskStatePendingMonitoring)
                  .FindTasks<HierarchyManagerTaskDirective>(taskManager);

              // When several tasks are running, only the last one met in the loop is shown.
              TaskInfo<HierarchyManagerTaskDirective> running = null;
              List<string> queuedObjects = new List<string>();
              List<Tuple<DateTime, string>> lastDone = new List<Tuple<DateTime, string>>();
              foreach (var taskInfo in tasks)
              {
                  // Running
                  if (taskInfo.State == MFTaskState.MFTaskState_Running)
                  {
                      running = taskInfo;
                  }
                  // Queued
                  else if (taskInfo.State == MFTaskState.MFTaskState_Queued)
                  {
                      queuedObjects.Add(taskInfo.Directive.TriggeringObjId);
                  }
                  // Done
                  else if (taskInfo.State == MFTaskState.MFTaskState_MFTaskStatePendingMonitoring)
                  {
                      // Each finished task is inserted, the list is sorted newest first by latest
                      // activity, and then trimmed back to three. Example: holding 10:00, 9:00 and
                      // 8:00, a 9:30 task gives 10:00, 9:30, 9:00, 8:00, and the 8:00 entry at
                      // index 3 is dropped.
                      lastDone.Insert(0, new Tuple<DateTime, string>(
                          taskInfo.LatestActivity, taskInfo.Directive.TriggeringObjId));
                      lastDone.Sort((a, b) => b.Item1.CompareTo(a.Item1));
                      if (lastDone.Count == 4)
                          lastDone.RemoveAt(3);
                  }
              }

              ret += BeginList(0);
              ret += ListItem(0, TextResources.HierarchyManager_Dashboard_Activity);
              ret += BeginList();
              if (running != null)
              {
                  ret += ListItem(1, string.Format(TextResources.HierarchyManager_Dashboard_Running, running.ShortServerId()));
                  ret += ListItem(1, string.Format(TextResources.HierarchyManager_Dashboard_ProcessingObject,
                      running.Directive.TriggeringObjId,
                      FuzzyTime.ToFuzzyTimeString(running.ActivationTime)));
                  // This is the JSON that JobItem.Update or Abandon put on the job. It stays null
                  // when the task has no status or no data, and then no progress line is shown.
                  var statusData = running.Status?.Data?.ToObject<JobStatusData>();
                  if (statusData != null)
                  {
                      // Skipped targets are taken out of both numbers. Example: 7 processed with 2
                      // skipped, out of 20 triggered, shows 5 of 18.
                      ret += BeginList() + ListItem(2,
                          string.Format(TextResources.HierarchyManager_Dashboard_Progress,
                              statusData.Processed - statusData.Skipped,
                              running.Directive.TriggeredObjectCount - statusData.Skipped)) +
                                  EndList;
                  }
              }
              else
              {
                  ret += ListItem(1, TextResources.HierarchyManager_Dashboard_NoTasks);
              }

              // Closes the Activity sub-list; the Queue and History sections below follow the same
              // open, fill, close pattern.
              ret += EndList;

              ret += ListItem(0, TextResources.HierarchyManager_Dashboard_Queue);
              ret += BeginList();
              if (queuedObjects.Any())
              {
                  string taskListing = TextResources.HierarchyManager_Dashboard_QueueTasks;
                  // Uses the singular wording when exactly one object is queued; both wordings
                  // receive the count and the comma-joined object ids.
                  if (queuedObjects.Count() == 1)
                  {
                      taskListing = TextResources.HierarchyManager_Dashboard_QueueOneTask;
                  }
                  ret += ListItem(1, string.Format(taskListing, queuedObjects.Count(), string.Join(", ", queuedObjects)));
              }
              else
              {
                  ret += ListItem(1, TextResources.HierarchyManager_Dashboard_QueueEmpty);
              }

              ret += EndList;

              ret += ListItem(0, TextResources.HierarchyManager_Dashboard_History);
              ret += BeginList();
              if (lastDone.Any())
              {
                  foreach (Tuple<DateTime, string> item in lastDone)
                  {
                      ret += ListItem(1, string.Format(TextResources.HierarchyManager_Dashboard_TaskObjectCompleted,
                          item.Item2, FuzzyTime.ToFuzzyTimeString(item.Item1)));
                  }
              }
              else
              {
                  ret += ListItem(1, TextResources.HierarchyManager_Dashboard_HistoryEmpty);
              }

              ret += EndList;

              // Closes the outer list opened by BeginList(0) at the start.
              ret += EndList;

              return new DashboardCustomContent(ret);
          }

          /// <summary>
          /// Shows the five newest failures by creation time. Each is its own top-level list giving
          /// the time, the triggering object and the rule name. Under each transition rule it then
          /// lists up to ten failed objects with their cleaned messages.
          /// </summary>
          private static IDashboardContent GetDashboardErrorsContent(RuleExecutionManager ruleExecutor)
          {
              var failedStates = ruleExecutor.GetAllFailedTransitionsFromNvs();
              if (!failedStates.Any())
                  return null;
              string ret = "";

              const int MaxOngoingFailures = 5;

              foreach (HierarchyRuleErrorInfo setTransitionStateFailure in failedStates
                  .OrderByDescending(e => e.CreatedTimeStamp).Take(MaxOngoingFailures))
              {
                  ret += BeginList(0);
                  ret += ListItem(0, string.Format(TextResources.HierarchyManager_Dashboard_When, FuzzyTime.ToFuzzyTimeString(setTransitionStateFailure.CreatedTimeStamp)));
                  ret += ListItem(0, string.Format(TextResources.HierarchyManager_Dashboard_TriggeringObj, setTransitionStateFailure.TriggeringObject));
                  ret += ListItem(0, string.Format(TextResources.HierarchyManager_Dashboard_HierarchyRule, setTransitionStateFailure.HierarchyRuleName));
                  foreach (var failedTransition in setTransitionStateFailure.TransitionRules)
                  {
                      // The transition's own failure message is used when it has one; otherwise a
                      // generic line names the transition rule.
                      ret += ListItem(0, string.IsNullOrWhiteSpace(failedTransition.FailureMessage) ? string.Format(TextResources.HierarchyManager_Dashboard_TransitionRule, failedTransition.TransitionRuleName) : failedTransition.FailureMessage);
                      ret += BeginList(1);
                      const int MaxFailuresPerTransition = 10;
                      foreach (var failedObject in failedTransition.TransitionFailures.Take(MaxFailuresPerTransition))
                      {
                          // Both parts are encoded here rather than by ListItem, so the <br/> and
                          // <i> markup between them survive; passing true avoids encoding them
                          // twice.
                          ret += ListItem(1,
                              ComplianceKitDomainHelper.HtmlEncode(string.Format(TextResources.HierarchyManager_Dashboard_TriggeredObj, failedObject.TriggeredObject)) +
                                  "<br/><i>" + ComplianceKitDomainHelper.HtmlEncode(CleanExceptionMessage(failedObject.FailureMessage)) + "</i>", true);
                      }
                      // The "more objects" line appears only past the limit; for example, 11
                      // failed objects show ten plus this line.
                      if (failedTransition.TransitionFailures.Count > MaxFailuresPerTransition)
                          ret += ListItem(1, TextResources.HierarchyManager_Dashboard_MoreObjects);
                      ret += EndList;
                  }

                  ret += EndList;
              }

              // For example, seven stored failures show the newest five followed by the "more
              // tasks" line.
              if (MaxOngoingFailures < failedStates.Count)
              {
                  ret += BeginList(0);
                  ret += ListItem(0, TextResources.HierarchyManager_Dashboard_MoreTasks);
                  ret += EndList;
              }

              return new DashboardCustomContent(ret);
          }

          /// <summary>
          /// Removes every &lt;bin&gt;…&lt;/bin&gt; segment, matching lazily so that each pair is
          /// removed on its own. Because . does not match a line break, a segment that spans lines
          /// is not matched.
          /// </summary>
          private static string CleanExceptionMessage(string msg)
          {
              // Removes unnecessary stack trace information.
              return Regex.Replace(msg, @"<bin>(?:.*?)</bin>", "", RegexOptions.Multiline);
          }
      }

      /// <summary>
      /// Serialized with the queued task, so these values come back on each TaskInfo and job.
      /// TriggeringObjId is parsed into an object in JobItem and shown on the dashboard.
      /// TriggeredObjectCount is the denominator for progress.
      /// </summary>
      [DataContract]
      public class HierarchyManagerTaskDirective : TaskDirective
      {
          [DataMember]
          public string TriggeringObjId { get; set; }
          [DataMember]
          public int TriggeringTransitionId { get; set; }
          [DataMember]
          public int TransitionRuleId { get; set; }
          [DataMember]
          public int CurrentUserId { get; set; }
          [DataMember]
          public int TriggeredObjectCount { get; set; }
          [DataMember]
          public bool Abandoned { get; set; }
      }

      /// <summary>
      /// Built either from a queued job, where Update and Abandon report to that job, or directly
      /// from an object, where Job stays null and status changes stay local.
      /// </summary>
      public class JobItem
      {
          public ObjVerEx TriggeringObj { get; private set; }
          public int TriggeringTransitionId { get; private set; }
          public HierarchyRule HierarchyRule { get; set; }
          public TransitionRule TransitionRule { get; set; }
          public int UserId { get; private set; }
          public ITaskProcessingJob<HierarchyManagerTaskDirective> Job { get; private set; }
          public Vault Vault { get => TriggeringObj.Vault; }

          public JobStatusData Status { get; private set; } = new JobStatusData();

          public JobItem(Vault vault, ITaskProcessingJob<HierarchyManagerTaskDirective> job, HierarchyRule hierarchyRule, TransitionRule transitionRule)
          {
              if (job == null)
              {
                  throw new ArgumentNullException(nameof(job));
              }

              // If the id cannot be parsed, TriggeringObj stays null.
              if (ObjVerEx.TryParse(vault, job.Directive.TriggeringObjId, out ObjVerEx triggeringObj))
              {
                  this.TriggeringObj = triggeringObj;
              }

              this.Job = job;

              this.TriggeringTransitionId = job.Directive.TriggeringTransitionId;
              this.HierarchyRule = hierarchyRule;
              this.TransitionRule = transitionRule;
              this.UserId = job.Directive.CurrentUserId;
          }


          public JobItem(ObjVerEx triggeringObj, int triggeringTransitionId, HierarchyRule hierarchyRule, TransitionRule transitionRule, int userId)
          {
              if (triggeringObj == null)
              {
                  throw new ArgumentNullException(nameof(triggeringObj));
              }
              this.TriggeringObj = triggeringObj;
              this.TriggeringTransitionId = triggeringTransitionId;
              this.HierarchyRule = hierarchyRule;
              this.TransitionRule = transitionRule;
              this.UserId = userId;
          }


          /// <summary>
          /// Records a timestamped error, sets the abandoned flag and, when there is a job, pushes
          /// the message and the full status to it.
          /// </summary>
          public void Abandon(string reason)
          {
              string msg = "Abandoned " + reason;

              this.Status.AddError(msg);
              this.Status.Abandoned = true;
              this.Job?.Update(message: msg, data: JObject.FromObject(this.Status));
          }

          /// <summary>
          /// Progress is an integer percentage: 7 processed out of 20 triggered gives 35. A count
          /// of zero leaves progress at 0, which avoids dividing by zero.
          /// </summary>
          public void Update(string details = null)
          {
              if (this.Job == null)
              {
                  return;
              }

              int progress = 0;
              if (this.Job.Directive.TriggeredObjectCount > 0)
              {
                  progress = (int)((100 * this.Status.Processed) / this.Job.Directive.TriggeredObjectCount);
              }

              this.Job.Update(
                  progress: progress,
                  message: details,
                  data: JObject.FromObject(this.Status));
          }

          /// <summary>
          /// Skipped and failed targets also raise Processed so that progress advances. Only
          /// TargetProcessed pushes an update, so these counts reach the job on the next Update or
          /// Abandon.
          /// </summary>
          public void TargetSkipped()
          {
              this.Status.Skipped++;
              this.Status.Processed++;
          }
          public void TargetsSkipped(int count)
          {
              this.Status.Skipped += (uint)count;
              this.Status.Processed += (uint)count;
          }
          public void TargetProcessed(string msg)
          {
              this.Status.Processed++;
              this.Update(msg + " processed.");
          }
          public void TargetFailed(string msg)
          {
              this.Status.Failed++;
              this.Status.Processed++;
              this.Status.AddError(msg);
          }
      }

      [DataContract]
      [Serializable]
      public class JobStatusData
      {
          [DataMember]
          public uint Processed { get; set; }

          [DataMember]
          public uint Skipped { get; set; }

          [DataMember]
          public uint Failed { get; set; }

          [DataMember]
          public bool Abandoned { get; set; }

          /// <summary>
          /// Written under the name "Errors". Above 100 entries it yields the first 49, a count
          /// line and the last 50. Example: 150 errors give 49, "51 entries skipped." and 50. A
          /// deserialized status therefore holds at most 100 entries. The setter copies into a list
          /// and keeps null as null.
          /// </summary>
          [DataMember(Name = "Errors")]
          public IEnumerable<string> ErrorsLimited
          {
              get => this.Errors?.Count > 100 ?
                  this.Errors.Take(49).Concat(new List<string> { $"{this.Errors.Count - 99} entries skipped." }).Concat(this.Errors.Skip(this.Errors.Count - 50).Take(50)) :
                  this.Errors;
              set => this.Errors = value != null ? value.ToList() : null;
          }
          /// <summary>
          /// Ignored by serialization, so only the trimmed view above is written.
          /// </summary>
          [IgnoreDataMember]
          public List<string> Errors { get; set; }

          /// <summary>
          /// Creates the list on first use and prefixes each message with the current UTC time in
          /// round-trip format.
          /// </summary>
          public void AddError(string message)
          {
              var now = DateTime.UtcNow;

              if (this.Errors == null)
              {
                  this.Errors = new List<string>();
              }

              this.Errors.Add($"{now:o}: {message}");
          }
      }

      /// <summary>
      /// The dashboard reads TriggeredObject and FailureMessage from each failure, and the message
      /// is cleaned of &lt;bin&gt; segments before it is shown.
      /// </summary>
      public class TransitionFailure
      {
          public string TriggeredObject { get; set; }
          public string TriggeredObjectName { get; set; }
          public MFIdentifier TriggeredTransition { get; set; }
          public string TriggeredTransitionName { get; set; }
          public string FailureMessage { get; set; }
      }
  }

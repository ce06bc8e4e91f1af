/*
 * Runs PDF generation for vault objects. Check-in event handlers find the processing instructions
 * related to an object and mark it Pending. Once the check-in finalizes, the object is checked out
 * again and a task is queued for it. The task handler sets the object to Processing, hands each
 * instruction to the IPDFProcessor registered for that instruction's class, and commits the
 * gathered CommitActivities under a shared lock, ending in a Succeeded check-in, a requeue or a
 * Failed check-in. Vault extension methods use the same processors for on-demand reports, custom
 * renditions, temp-file output, PDF concatenation, barcode previews and requeuing stranded
 * objects. Processors are registered at Start from the instruction classes that Initialize
 * resolved, and a separate AppDomain holding a metadata PDF generator is created on demand and
 * unloaded on Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aspose.BarCode;
using CyviRel.ComplianceKit.Common;
using CyviRel.ComplianceKit.Resources;
using CyviRel.DocUtils;
using CyviRel.MetadataRendition;
using CyviRel.VAF;
using CyviRel.VAF.AppTasks;
using CyviRel.VAF.Common;
using CyviRel.VAF.Configuration;
using CyviRel.VAF.Configuration.JsonAdaptor;
using CyviRel.VAF.Configuration.Logging;
using CyviRel.VAF.Core;
using CyviRelAPI;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using CyviRel.VAF.Configuration.Domain;
using CyviRel.VAF.Configuration.Interfaces.Domain;

namespace CyviRel.ComplianceKit.PDFProcessor
{
	/// <summary>
	/// An always-on module to manage related PDFs
	/// </summary>
	public class PDFProcessorModule : CKBasicModule
	{
		/// <summary>
		/// Key under which the module's configuration is stored and loaded; GetConfigKey returns
		/// it.
		/// </summary>
		public const string ConfigKey = "M-Files.ComplianceKit.PDFProcessor";
		/// <summary>
		/// Guards pdfGenerator and MetadataDomain. CreateCompatibility and Unload both take it, and
		/// C# locks are re-entrant, so the Unload call inside CreateCompatibility's catch does not
		/// deadlock.
		/// </summary>
		private readonly object memberLock = new object();
		/// <summary>
		/// Maps an instruction object class ID to the processor that handles instructions of that
		/// class; RegisterProcessor and UnregisterProcessor lock on this dictionary itself.
		/// </summary>
		private Dictionary<int, IPDFProcessor> processors = new Dictionary<int, IPDFProcessor>();
		
		ILogger logger = LogManager.GetLogger(typeof(PDFProcessorModule));
		/// <summary>
		/// Serializes CommitChangesToVault across tasks of this module instance that run at the
		/// same time, so only one object's changes are committed at once.
		/// </summary>
		object singleCommitLock = new object();

		/// <summary>
		/// Queue for the per-object processing tasks: CreateApplicationTask adds to it, ProcessTask
		/// consumes it, and Start applies concurrency and polling settings to it.
		/// </summary>
		public const string QueueId = "PDFProcessor.PDFTask";
		/// <summary>
		/// Task type ID that links tasks made by CreateApplicationTask to the ProcessTask handler.
		/// </summary>
		private const string  ProcessPdfTaskTypeId = "PDFProcessingTask";

		/// <summary>
		/// Typed view of the base Configuration; the explicit cast throws if a configuration of
		/// another type was assigned, and LoadConfiguration always assigns
		/// PDFProcessorConfiguration.
		/// </summary>
		public new PDFProcessorConfiguration Config => (PDFProcessorConfiguration) this.Configuration;

		public override Type GetConfigType()
		{
			return typeof(PDFProcessorConfiguration);
		}

		public override string GetConfigKey()
		{
			return PDFProcessorModule.ConfigKey;
		}

		public override string GetModuleName()
		{
			return "PDF Processor";
		}

		public override string GetModuleDescription()
		{
			return TextResources.PDFProcessorModuleConfiguration;
		}

		/// <summary>
		/// Loads the stored configuration for this config key and storage key, then lets it
		/// complete itself against the vault before validation or Start read it.
		/// </summary>
		public override void LoadConfiguration(Vault vault)
		{
			base.Configuration =
				this.ModuleManager.ConfigurationStorage.Load<PDFProcessorConfiguration>(vault, this.GetConfigKey(), this.StorageKey) ;
				this.Config.CompleteConfiguration(vault);
		}

		/// <summary>
		/// Only checks that the text deserializes into PDFProcessorConfiguration; the object
		/// produced is discarded and nothing is stored.
		/// </summary>
		public override void ValidateConfigurationSyntax(string configurationData)
		{
			ModuleManager.ConfigurationStorage.Deserialize<PDFProcessorConfiguration>(configurationData);
		}

		/// <summary>
		/// Generator created in MetadataDomain; null until CreateCompatibility succeeds, and null
		/// again after Unload.
		/// </summary>
		private CyviRel.MetadataRendition.IPdfGenerator pdfGenerator = null;
		
		/// <summary>
		/// Ensure the object we are validating against is resolved.
		/// </summary>
		/// <param name="vault">Vault within which to validate.</param>
		/// <param name="validationResult">The validation result to add warnings etc. to.</param>
		public override void ValidateConfiguration(Vault vault, ValidationResultBase validationResult)
		{
			// Tracks whether any check failed in a way that makes the configuration invalid; each
			// later check ORs into it, so an earlier failure is never cleared.
			bool essentialFault = false;
		
			// now look at the internal structures
			essentialFault =
				!this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, this.Config, validationResult)
				|| essentialFault;
			
			// In structure-free mode a notice is reported, validity depends only on the
			// configuration's own structure, and the PDFProcessor identifiers are validated into a
			// throwaway result, so failures there never reach validationResult.
			if (this.Config.StructureFree == true)
			{
				validationResult.ReportCustomFailure(
					this.Configuration,
					TextResources.CustomFailureTypeKey,
					"StructureFree", TextResources.StructureFreeMode, false);
				this.Config.SetValidity(!essentialFault);

				ValidationResultForValidation res = new ValidationResultForValidation();
				this.ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, typeof(PDFProcessor), res);
				return;
			}
			else
			{
				// In normal mode, unresolved PDFProcessor structure counts as an essential fault.
				essentialFault =
					!ModuleManager.MetadataStructureValidator.ValidateItem(vault, this.Configuration, typeof(PDFProcessor),
						validationResult)
					|| essentialFault;
			}

			// Each instruction class that resolved needs its companion property. For example, a
			// vault with the CustomRendition class but no CustomRenditionKey property makes the
			// whole configuration invalid.
			if (PDFProcessor.Classes.CustomRendition.IsResolved
				&& !PDFProcessor.Properties.CustomRenditionKey.IsResolved)
			{
				validationResult.PropertyDefMissing(Configuration, PDFProcessor.Properties.CustomRenditionKey, true, true);
				essentialFault = true;
			}

			if (PDFProcessor.Classes.MetadataRenditionInstructionForMultipleObjects.IsResolved
				&& !PDFProcessor.Properties.MergeReportMergeProperty.IsResolved)
			{
				validationResult.PropertyDefMissing(Configuration, PDFProcessor.Properties.MergeReportMergeProperty, true, true);
				essentialFault = true;
			}

			// Validity is set from the structure checks first; Config.Validate then adds its own
			// results to validationResult.
			this.Config.SetValidity(!essentialFault);
			this.Config.Validate(vault, validationResult);
		}

		/// <summary>
		/// Resolves the instruction object type and then every public MFIdentifier field of
		/// PDFProcessor.Properties and PDFProcessor.Classes against the vault, before base
		/// initialization. The IsResolved checks in validation, RegisterProcessors and the handlers
		/// read the results of this step.
		/// </summary>
		public override void Initialize(Vault vault)
		{
			PDFProcessor.ObjTypes.PDFProcessingInstruction.Resolve(vault, typeof(ObjType), false);

			// GetFields returns the public fields and GetValue(null) reads them as static members;
			// a field that is not an MFIdentifier gives null from the as-cast and is skipped.
			foreach (System.Reflection.FieldInfo fi in typeof(PDFProcessor.Properties).GetFields())
			{
				MFIdentifier mfid = fi.GetValue(null) as MFIdentifier;
				if (mfid != null)
				{
					mfid.Resolve(vault, typeof(PropertyDef), false);
				}
			}

			// Classes are resolved as object classes, in the same way the property loop resolves
			// property definitions.
			foreach (System.Reflection.FieldInfo fi in typeof(PDFProcessor.Classes).GetFields())
			{
				MFIdentifier mfid = fi.GetValue(null) as MFIdentifier;
				if (mfid != null)
				{
					mfid.Resolve(vault, typeof(ObjectClass), false);
				}
			}

			base.Initialize(vault);
		}

		/// <summary>
		/// The IPDFProcessor that is responsible for acting on a certain report class.
		/// </summary>
		/// <param name="reportObjectClass">The report object class.</param>
		/// <param name="processor">The processor.</param>
		/// <returns></returns>
		public bool RegisterProcessor(int reportObjectClass, IPDFProcessor processor)
		{
			// The first registration wins: a second processor for the same class gets false
			// instead of replacing the first. Start calls RegisterProcessors every time and Stop
			// does not unregister, so a restart keeps the original instances.
			lock (processors)
			{
				if (processors.ContainsKey(reportObjectClass))
				{
					return false;
				}

				processors.Add(reportObjectClass, processor);
				return true;
			}
		}

		/// <summary>
		/// Unregister the PDF Processor if it is the same as that specified.
		/// </summary>
		/// <param name="reportObjectClass">The report object class.</param>
		/// <param name="processor">The processor.</param>
		/// <returns></returns>
		public bool UnregisterProcessor(int reportObjectClass, IPDFProcessor processor)
		{
			lock (processors)
			{
				if (!processors.ContainsKey(reportObjectClass))
				{
					return false;
				}

				// This is a reference comparison, so only the exact instance that was registered
				// can remove the mapping; another processor for the same class leaves it in place.
				if (processors[reportObjectClass] != processor)
				{
					return false;
				}

				processors.Remove(reportObjectClass);
				return true;
			}
		}

		/// <summary>
		/// The target object is not used, because the processor depends only on the instruction's
		/// class; GetXmlProcessConfigForProcessingInstruction relies on this by passing null for
		/// the target.
		/// </summary>
		public IPDFProcessor GetProcessor(ObjVerEx targetObject, ObjVerEx processingInstruction)
		{
			return GetProcessor(processingInstruction.Class);
		}

		/// <summary>
		/// Returns null when no processor is registered for the class; callers treat null as not
		/// implemented or fall back to a default.
		/// </summary>
		public IPDFProcessor GetProcessor(int reportClassId)
		{
			IPDFProcessor local = null;
			processors.TryGetValue(reportClassId, out local);
			return local;
		}

		/// <summary>
		/// Creates the metadata PDF generator in a separate AppDomain; once a generator exists,
		/// later calls return at once.
		/// </summary>
		internal void CreateCompatibility()
		{
			lock (memberLock)
			{
				if (pdfGenerator != null)
				{
					return;
				}
				// While the instance is created, assembly resolution requests in this domain are
				// answered with Assembly.Load. The handler is removed in finally, so it stays
				// attached only during this call.
				AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
				try
				{
					string assemblyName = "CyviRel.MetadataRendition.dll";
					// The child domain uses the process's current directory as its base with
					// Compatibility as its private bin path; a non-null PrivateBinPathProbe
					// removes the application base itself from probing, so only the Compatibility
					// folder is searched.
					string appBase = System.IO.Directory.GetCurrentDirectory();

					var ads = new AppDomainSetup
					{
						ApplicationBase = appBase,
						PrivateBinPath = "Compatibility",
						PrivateBinPathProbe = "x"
					};

					// An existing domain is reused rather than replaced; Unload is what sets it
					// back to null.
					if (MetadataDomain == null)
					{
						MetadataDomain = AppDomain.CreateDomain("CompatibilityPDF", null, ads);
					}

					// Creates a MetadataProcessor in the child domain from the named assembly and
					// unwraps it as IPdfGenerator.
					pdfGenerator = (IPdfGenerator)MetadataDomain.CreateInstanceFromAndUnwrap(assemblyName, typeof(MetadataProcessor).FullName);
				}
				catch
				{
					// On any failure both the generator and the domain are discarded, so
					// pdfGenerator is null for the next attempt.
					Unload();
				}
				finally
				{
					AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainAssemblyResolve;
				}
			}
		}

		/// <summary>
		/// Resolve an assembly for the current domain.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		/// <returns></returns>
		private Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Loads the requested assembly by its full display name into the current domain.
			return Assembly.Load(args.Name);
		}

		internal AppDomain MetadataDomain { get; set; }

		/// <summary>
		/// Pings the generator before handing it out. Any exception, including the
		/// NullReferenceException raised when no generator exists yet, unloads the domain and
		/// rebuilds it. The value returned can still be null if the rebuild fails.
		/// </summary>
		internal IPdfGenerator MetadataGenerator
		{
			get
			{
				try
					{
					this.pdfGenerator.Ping();
				}
				catch (Exception ex)
				{
					Unload();
					CreateCompatibility();
				}
				return pdfGenerator;
			}
		}
		
		/// <summary>
		/// Processors are registered on every start, but queue settings are applied only when the
		/// configuration is enabled and valid; for example, a MaxPollingIntervalInSeconds of 30
		/// becomes a 30-second task poll interval.
		/// </summary>
		public override void Start()
		{
			base.Start();
			this.RegisterProcessors();
			if (this.Config != null && this.Config.Enabled
			    && this.Config.Valid())
			{
				var queue = this.TaskManager.GetQueue(QueueId);
				var settings = queue.GetSettings();
				settings.MaxConcurrency = this.Config.MaxNumberOfConcurrentPDFProcessors;
				settings.TaskPollInterval = TimeSpan.FromSeconds(this.Config.MaxPollingIntervalInSeconds);
				queue.UpdateSettings(settings);
			}
		}

		/// <summary>
		/// Queues a processing task whose directive holds the user to credit and the checked-out
		/// ObjVer as a string, with the current UTC time plus three seconds as the last argument;
		/// it returns whatever AddTask returns.
		/// </summary>
		private string CreateApplicationTask(Vault vault, ObjVer objVer, int userId)
		{
			return TaskManager.AddTask(
				vault,
				QueueId,
				ProcessPdfTaskTypeId,
				new ProcessPdfDirective
				{
					UserId = userId,
					ObjVerEx = MFUtils.ObjVerString(objVer)
				},
				DateTime.UtcNow.AddSeconds(3));
		}

		
		/// <summary>
		/// Register the processors for the resolved instruction classes.
		/// </summary>
		private void RegisterProcessors()
		{
			// Each instruction class gets a processor only if it resolved in the vault. A class
			// that did not resolve has no entry, so ExecuteProcessingForObject skips its
			// instructions and the manual handlers reject them.
			if (PDFProcessor.Classes.CustomRendition.IsResolved)
			{
			RegisterProcessor((int) PDFProcessor.Classes.CustomRendition,
				new ComboRenditionProcessor(this));
			}

			if (PDFProcessor.Classes.MetadataRenditionInstruction.IsResolved)
			{
			RegisterProcessor((int) PDFProcessor.Classes.MetadataRenditionInstruction,
				new StandaloneReportProcessor(this));
			}
			
			if (PDFProcessor.Classes.MetadataRenditionInstructionForMultipleObjects.IsResolved)
			{
			
			RegisterProcessor(
				(int) PDFProcessor.Classes.MetadataRenditionInstructionForMultipleObjects,
				new MergeReportProcessor(this));
			}

			if (PDFProcessor.Classes.DocumentRenditionInstruction.IsResolved)
			{
				RegisterProcessor(
					(int) PDFProcessor.Classes.DocumentRenditionInstruction,
					new PDFConversionProcessor(this));
			}
		}

		public override void Stop()
		{
			// Stopping unloads the generator domain but leaves the processor registrations in
			// place.
			base.Stop();
			this.Unload();
		}

		/// <summary>
		/// After a check-in completes, the object is reloaded. If it is checked in and still marked
		/// Pending by HandlerPreCheckIn, it is checked out again and a task is queued for that
		/// checked-out ObjVer. ProcessTask later requires that the object is still checked out at
		/// that same version.
		/// </summary>
		[EventHandler(MFEventHandlerType.MFEventHandlerAfterCheckInChangesFinalize, Priority = -100)]
		public void HandlerPostCheckInFinalize(EventHandlerEnvironment env)
		{
			if (this.Config.StructureFree == true) return;

			var objVerEx = new ObjVerEx(env.ObjVerEx.Vault, env.ObjVerEx.Type, env.ObjVerEx.ID, -1);
			if (!objVerEx.Info.ObjectCheckedOut && objVerEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Pending.ID))
			{
				var objectVersion = env.Vault.ObjectOperations.CheckOut(objVerEx.ObjID);
				this.CreateApplicationTask(env.Vault, objectVersion.ObjVer, env.CurrentUserID);
			}
		}

        /// <summary>
        /// Before a check-in in a transaction where HandlerCommitActivities stored an original
        /// user, this replaces a LastModifiedBy that is not a lookup, or that names the server
        /// user, with the stored user.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckIn, Priority = -200)]
	    public void ChangePdfOperationAuthorIdPreCheckIn(EventHandlerEnvironment env)
		{
		    if (env.TransactionCache.Contains(PDFProcessor.QMSUserID))
		    {
		        var val = env.TransactionCache.Value[PDFProcessor.QMSUserID];
		        // Only an int value is used; any other cached value is ignored.
		        if (val is int newUser)
		        {

		            var currentObject = env.ObjVerEx;
		            var lastModifiedBy = currentObject.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy);

		            // Example: if LastModifiedBy is a lookup to the server user, it becomes
		            // newUser; a lookup to any other user, or an empty lookup, is left unchanged.
		            if (lastModifiedBy.Value.DataType != MFDataType.MFDatatypeLookup ||
		                lastModifiedBy.Value.HasValue() && lastModifiedBy.Value.GetLookupID() == Constants.MFServerUserID)
		                currentObject.SetModifiedBy(newUser);
		        }
		    }
		}

        /// <summary>
        /// Applies the same substitution as the pre-check-in hook to newly created objects, for
        /// both LastModifiedBy and CreatedBy; a stored value of 0 or the server user ID is ignored.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, Priority = -200)]
	    public void ChangePdfOperationAuthorIdPreCreate(EventHandlerEnvironment env)
        {
            if (env.TransactionCache.Contains(PDFProcessor.QMSUserID))
            {
                var val = env.TransactionCache.Value[PDFProcessor.QMSUserID];
                if (val is int newuser)
                {
                    if (newuser != 0 && newuser != Constants.MFServerUserID)
                    {
                        var currentObject = env.ObjVerEx;
                        var lastModifiedBy = currentObject.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy);
                        var createdBy = currentObject.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreatedBy);


                        if (lastModifiedBy.Value.DataType != MFDataType.MFDatatypeLookup ||
                            lastModifiedBy.Value.HasValue() && lastModifiedBy.Value.GetLookupID() == Constants.MFServerUserID)
                            currentObject.SetModifiedBy(newuser);

                        if (createdBy.Value.DataType != MFDataType.MFDatatypeLookup ||
                            createdBy.Value.HasValue() && createdBy.Value.GetLookupID() == Constants.MFServerUserID)
                            currentObject.SetCreatedBy(newuser);
                    }
                }
            }
        }

        /// <summary>
        /// Establish if a reference to a PDF Renditions instruction is valid.
        /// </summary>
        /// <param name="objVerEx">Event context</param>
        /// <param name="matchingInstructions">List of instructions</param>
        /// <returns></returns>
        private bool HasValidDocumentRenitionInstructions(ObjVerEx objVerEx, List<ObjVerEx> matchingInstructions)
        {
            // Matters only when a document rendition instruction is among the matches. It returns
            // true only if such an instruction is present and the file source has at least one
            // file.
            if (matchingInstructions.Any(o => o.Class == (int)PDFProcessor.Classes.DocumentRenditionInstruction))
            {
                ObjectFiles fileSource = null;
                bool fromExternal = false;
                GetPdfProcessingInstructionFileSource(objVerEx, null, out fileSource, out fromExternal);
                // When the files come from a CreatedFrom source, instructions are looked up again
                // for the same object without the GetValidInstructions filter. This replaces only
                // the local list; the caller's list is unchanged.
                if (fromExternal) GetPdfProcessingInstructions(objVerEx, out matchingInstructions);

                if (matchingInstructions.Any(o => o.Class == (int)PDFProcessor.Classes.DocumentRenditionInstruction)
                    && fileSource != null && fileSource.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handle changes to objects that would affect the PDF report.
        /// </summary>
        /// <param name="env">Event information.</param>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChanges, Priority = -100)]
		public void HandlerPreCheckIn(EventHandlerEnvironment env)
		{
			// Runs before changes are checked in. It either marks the object Pending for a PDF run
			// or settles a finished status; in structure-free mode it does nothing.
			if (this.Config.StructureFree == true) return;

			List<ObjVerEx> matchingInstructions;

			// Instructions are gathered first, then filtered by the state-change and failure rules
			// before they are counted.
			GetPdfProcessingInstructions(env.ObjVerEx, out matchingInstructions);
			matchingInstructions = GetValidInstructions(env.ObjVerEx, matchingInstructions);

			// The user credited for status-only saves is the last modifier, or the event's user
			// when the last modifier is the server.
			int modifierId = env.ObjVerEx.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy).Value
				.GetLookupID();
			if (modifierId == Constants.MFServerUserID)
			{
				modifierId = env.CurrentUserID;
			}

			// Example: an object with one metadata rendition instruction and no PDF status passes;
			// an object whose status is Succeeded fails the checks and goes to the else branch.
			if (matchingInstructions.Count > 0 && ObjectPassesPreliminaryChecks(env))
			{
				// A document rendition instruction on its own starts processing only when there
				// are source files; any other instruction class starts it regardless. Example:
				// only a DocumentRenditionInstruction and no files leaves result false, so nothing
				// changes.
				var result = HasValidDocumentRenitionInstructions(env.ObjVerEx, matchingInstructions);
				if (!result)
				{
					if (matchingInstructions.Any(o => o.Class != (int)PDFProcessor.Classes.DocumentRenditionInstruction))
					{
						result = true;
					}
				}
				if (result)
				{
					env.ObjVerEx.SetLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Pending.ID);
					env.ObjVerEx.SaveProperties();

					// A check-in made by the server keeps its modifier; a real user is recorded as
					// the modifier of the status change.
					if (env.CurrentUserID != Constants.MFServerUserID)
					{
						env.ObjVerEx.SetModifiedBy(env.CurrentUserID);
					}
				}
			}
			else
			{
				// When there is no work to do, a Succeeded status moves on to Completed if that
				// state exists, or is cleared otherwise, so a later edit is no longer blocked by
				// the Succeeded check in ObjectPassesPreliminaryChecks. A Pending status is kept
				// and saved again, and any other status returns untouched.
				if (env.ObjVerEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Succeeded.ID))
				{
					if (PDFProcessor.PDFStatus.Completed.IsResolved)
					{
						env.ObjVerEx.SetLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Completed.ID);
					}
					else
					{
						env.ObjVerEx.RemoveProperty(PDFProcessor.Properties.PDFStatus);
					}
				}
				else if (!env.ObjVerEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Pending.ID))
				{
					return;
				}

				// After saving, the modifier is set from modifierId through SetLastMod, which
				// looks back through history when modifierId is the server user.
				env.ObjVerEx.SaveProperties();
				SetLastMod(env.ObjVerEx, modifierId);
			}
		}

		/// <summary>
		/// Sets the modifier to the given user. When that user is the server, the first non-server
		/// modifier found in the object's history is used instead; if none is found, the modifier
		/// is left as it is.
		/// </summary>
		public static void SetLastMod(ObjVerEx targetEx, int currentUserId)
		{
			var userId = currentUserId;
			if (userId == Constants.MFServerUserID)
			{
				userId = GetOriginalUser(targetEx);
			}

			if (userId != Constants.MFServerUserID)
			{
				targetEx.SetModifiedBy(userId);
			}
		}

        /// <summary>
        /// Executes a serialized batch of commit activities inside the vault. The JSON in
        /// InputParams[1] carries type names, and the binder limits which types those names may
        /// refer to. A real original user is stored in the transaction cache so the author hooks
        /// can credit that user during check-ins and creations in this transaction.
        /// </summary>
        [VaultExtensionMethod("PDFProcessor.CommitActivities", RequiredVaultAccess = MFVaultAccess.MFVaultAccessInternalUser)]
	    public string HandlerCommitActivities(EventHandlerEnvironment env)
	    {

	        var commits = JsonConvert.DeserializeObject<CommitActivities>(env.InputParams[1],
	            new JsonSerializerSettings
	            {
	                TypeNameHandling = TypeNameHandling.Objects,
	                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Full,
	                SerializationBinder = new CommitActivitiesBinder(),
	                Formatting = Newtonsoft.Json.Formatting.Indented
	            });

	        // The server user and 0 are not stored, so the author hooks leave the values they
	        // find.
	        if (commits.OriginalUser != Constants.MFServerUserID && commits.OriginalUser != 0)
	        {
	            env.TransactionCache.Value[PDFProcessor.QMSUserID] = commits.OriginalUser;
            }

	        commits.ExecuteAll(env.Vault);
	        return "";
	    }

		/// <summary>
		/// Limits the types that TypeNameHandling may instantiate to an allow-list that is checked
		/// recursively.
		/// </summary>
		private sealed class CommitActivitiesBinder : Newtonsoft.Json.Serialization.DefaultSerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				var type = base.BindToType(assemblyName, typeName);
				if (!IsPermitted(type))
				{
					throw new JsonSerializationException($"Type {typeName} is not permitted.");
				}
				return type;
			}

			/// <summary>
			/// Arrays are judged by their element type. Primitives, enums, string, decimal,
			/// DateTime and Guid are allowed, and any other type only if its assembly name starts
			/// with CyviRel. Example: List&lt;int&gt; passes; Dictionary&lt;string, X&gt; passes
			/// only if X does.
			/// </summary>
			private static bool IsPermitted(Type type)
			{
				if (type.IsArray)
				{
					return IsPermitted(type.GetElementType());
				}
				if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid))
				{
					return true;
				}
				if (type.IsGenericType && !type.IsGenericTypeDefinition)
				{
					var definition = type.GetGenericTypeDefinition();
					// Only generic definitions from the core library in System or
					// System.Collections.Generic count as framework containers. Any other
					// definition must pass the assembly-name check itself, and every type argument
					// must pass as well.
					bool frameworkContainer = definition.Assembly == typeof(object).Assembly
						&& (definition.Namespace == "System" || definition.Namespace == "System.Collections.Generic");
					return (frameworkContainer || IsPermitted(definition)) && type.GetGenericArguments().All(IsPermitted);
				}
				return type.Assembly.GetName().Name.StartsWith("CyviRel", StringComparison.Ordinal);
			}
		}

		/// <summary>
		/// Cause the processing of the single object.
		/// </summary>
		/// <param name="env"></param>
		/// <returns></returns>
		[VaultExtensionMethod("PDFProcessor.GenerateReport", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		[VaultExtensionMethod("PDFProcessor.GenerateRendition", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string HandlerGenerateReportManually(EventHandlerEnvironment env)
		{
			// InputParams[1] is the target ObjVer string. InputParams[2] is either an instruction
			// ObjVer string or, when it is not one, a rendition key handled by
			// HandlerCreateRendition.
			if (env.InputParams == null || env.InputParams.Count < 3)
			{
				throw new ArgumentException();
			}

            if (!MFUtils.IsObjVerString(env.InputParams[2]))
            {
                return this.HandlerCreateRendition(env);
            }

			var targetEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
			var processingInstructionEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[2]));

			// The instruction is always reloaded at its latest version, whatever version the
			// caller passed.
			processingInstructionEx = new ObjVerEx(env.Vault,
				env.Vault.ObjectOperations.GetLatestObjVerEx(processingInstructionEx.ObjID, false, false, false));

			// The caller's login account is passed to the processor for this manual run.
			var loginAccount = env.Vault.UserOperations.GetLoginAccountOfUser(env.CurrentUserID);

			// Check user can read instruction and target before starting
			if (!processingInstructionEx.CanCurrentUserRead(env.CurrentUserSessionInfo) || !targetEx.CanCurrentUserRead(env.CurrentUserSessionInfo))
			{
				throw new Exception(TextResources.PDFProcessingNotAllowed);
			}

			// A class with no registered processor is reported with its class ID; the null check
			// below is a second guard with its own message.
			if (!processors.ContainsKey(processingInstructionEx.Class))
			{
				throw new Exception(string.Format(TextResources.ManualGenerationNotImplemented, processingInstructionEx.Class));
			}

			IPDFProcessor processor = GetProcessor(targetEx, processingInstructionEx);

			if (processor != null)
			{
				CommitActivities commits = null;

				try
				{
					commits = new CommitActivities(targetEx) { OriginalUser = env.CurrentUserID };

					// Create the report directly.
					var target = processor.ResolveOutputTarget(targetEx, processingInstructionEx);
					// For in-vault output, the activities are executed at once and the first
					// resulting object is returned as Type, ID and Version.
					if (target == InVault.IsInVault)
					{
						processor.ProcessObject(targetEx, processingInstructionEx, loginAccount, commits);

						var resultObjects = commits.ExecuteAll(env.Vault).FirstOrDefault();
						if (resultObjects == null)
						{
							throw new Exception("No renditions created.");
						}
						
						var output = new
						{
							Success = true,
							Completed = true,
							Remote = false,
							Temporary = false,
							Filename = string.Empty,
							OutputObject = new { resultObjects.Type, resultObjects.ID, resultObjects.Version }
						};
						return JsonConvert.SerializeObject(output);
					}
					else
					{
						// For out-of-vault output, the file is returned inline as base64 when it
						// is under 1,000,000 bytes; otherwise the data is empty and Remote is
						// true. Example: a 400,000-byte PDF is encoded, a 2,000,000-byte one is
						// not.
						var tempFile = processor.ProcessObjectToTempResults(targetEx, processingInstructionEx, loginAccount, new RenditionTracker());

                        var success = Success.OK;
                        var content = File.ReadAllBytes(tempFile.Path);
                        var base64 = "";
	                    if (content.Length < 1000000)
	                    {
		                    base64 = Convert.ToBase64String(content);
	                    }
                        else
                        {
                            success = Success.Failed;
                        }

						var output = new
						{
							Success = true,
							Completed = true,
							Remote = success == Success.Failed,
							Temporary = false,
							Filename = string.Empty,
							OutputFile = base64
						};
						return JsonConvert.SerializeObject(output);
					}
				}
				finally
				{
					// Cleanup runs whether or not processing threw.
					if (commits != null)
					{
						commits.Cleanup();
					}
				}
			}
			else
			{
				throw new Exception("PDF processor is not implemented for this object.");
			}
		}


        /// <summary>
        /// Create a configured custom rendition for a single object.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("ComboRendition.CreateRendition", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string HandlerCreateRendition(EventHandlerEnvironment env)
        {
            // InputParams[1] is the target ObjVer string and InputParams[2] the key of a
            // configured rendition.
            if (env.InputParams == null || env.InputParams.Count < 3)
            {
                throw new ArgumentException();
            }

            var targetEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
            var renditionKey = env.InputParams[2];

            var loginAccount = env.Vault.UserOperations.GetLoginAccountOfUser(env.CurrentUserID);

            // Keys are matched exactly; an unknown key raises an argument error.
            var renditionItem = Config.Renditions.Find((item) => item.Key == renditionKey);
            // Check user can read instruction and target before starting
            if (renditionItem == null)
            {
                throw new ArgumentException(string.Format(TextResources.UndefinedReport, renditionKey));
            }
            else if (!targetEx.CanCurrentUserRead(env.CurrentUserSessionInfo))
            {
                throw new Exception(TextResources.PDFProcessingNotAllowed);
            }

            // A rendition with a non-empty EnabledTargets list applies only to targets that match
            // one of its entries; a null or empty list allows any target.
            if (renditionItem.EnabledTargets != null && renditionItem.EnabledTargets.Count > 0 &&
                !ComboRenditionProcessor.ObjectMatchesAnyTarget(targetEx, renditionItem.EnabledTargets))
            {
                throw new ArgumentException(string.Format(TextResources.IncompatibleReport, renditionKey));
            }

            CommitActivities commits = null;

            try
            {
                commits = new CommitActivities(targetEx) { OriginalUser = env.CurrentUserID };

                // A new ComboRenditionProcessor is created here rather than looked up, so this
                // path does not depend on the CustomRendition class being registered.
                var comboProcessor = new ComboRenditionProcessor(this);
                comboProcessor.ProcessOneComboReport(targetEx, null, renditionItem, loginAccount, commits, new RenditionTracker());

                var resultObject = commits.ExecuteAll(targetEx.Vault).First();
                if (resultObject == null)
                {
                    throw new Exception("No renditions created.");
                }

                var output = new
                {
                    Success = true,
                    Completed = InVault.IsInVault,
                    Remote = false,
                    Temporary = false,
                    Filename = "no",
                    OutputObject = new { resultObject.Type, resultObject.ID, resultObject.Version }
                };
                return JsonConvert.SerializeObject(output);
            }
            finally
            {
                if (commits != null)
                {
                    commits.Cleanup();
                }
            }
        }

        /// <summary>
        /// List the custom renditions available, optionally for a given object.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("ComboRendition.ListRenditions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        [VaultExtensionMethod("PDFProcessor.ListCustomRenditions", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string ListAvailableRenditions(EventHandlerEnvironment env)
        {
            // When InputParams[1] is present and non-empty, the object it names is passed to
            // GetAvailableRenditions; otherwise null is passed.
            if (env.InputParams == null || env.InputParams.Count < 1)
            {
                throw new ArgumentException();
            }

            ObjVerEx targetEx = null;
            if (env.InputParams.Count > 1 && env.InputParams[1].Length > 0)
            {
                targetEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
            }

            return JsonConvert.SerializeObject(new { List = this.Config.GetAvailableRenditions(targetEx) });
        }

        /// <summary>
        /// Generate a barcode image for the given text, optionally expanded against an object.
        /// </summary>
        /// <param name="env"></param>
        /// <returns></returns>
        [VaultExtensionMethod("PDFProcessor.GenerateBarcodeImage", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
        public string GenerateBarcodeImage(EventHandlerEnvironment env)
        {
            // InputParams[1] is the barcode text, [2] an optional image format and [3] an optional
            // object whose values expand the text. The response holds the text used and the image
            // as base64.
            if (env.InputParams == null || env.InputParams.Count < 2)
            {
                throw new ArgumentException();
            }

            string barcodeText = env.InputParams[1];
            string resultText = barcodeText;

            string imageFormat = null;
            string b64 = null;

            if (env.InputParams.Count > 2)
            {
                imageFormat = env.InputParams[2];
            }

            // The raw text is validated before any expansion.
            OverlayProcessing.ValidateBarcodeText(env.Vault, barcodeText);
            if (env.InputParams.Count > 3 && !string.IsNullOrWhiteSpace(env.InputParams[3]))
            {
                ObjVerEx obj = null;
                // Any failure to parse or load the object is rethrown as a not-found error, with
                // the original exception kept as the inner exception.
                try
                {
                    obj = ObjVerEx.Parse(env.Vault, env.InputParams[3]);
                    obj.Info.GetType(); // Confirm object exists, we don't need anything else
                }
                catch (Exception ex)
                {
                    throw new Exception(TextResources.BarcodeTestObjectNotFoundError, ex);
                }

                if (obj != null)
                {
                    resultText = OverlayProcessing.ExpandBarcodeText(obj, barcodeText);
                }
            }

            // The generated temp image is disposed after its bytes are read.
            using (var resultFile = OverlayProcessing.GenerateBarcodeImage(resultText, imageFormat))
            {
                b64 = Convert.ToBase64String(File.ReadAllBytes(resultFile.Path));
            }

            return JsonConvert.SerializeObject(new { Text = resultText, Data = b64 });
        }


        /// <summary>
        /// For barcode stamp objects, a check-in is rejected when the BarcodeFormat text cannot be
        /// deserialized into BarCodeBuilder, and the error names the property. The BarcodeValue
        /// text is validated the same way GenerateBarcodeImage validates its text.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckIn, Class = "M-Files.PdfProcessor.BarcodeStamp")]
        public void ValidateBarcodeOverlay(EventHandlerEnvironment env)
        {
            // this is an oversimplified validation. It checks if the barcode settings are valid JSON only.
            // it does not guarantee the image generation will be successful.

            if(env.ObjVerEx.HasValue(PDFProcessor.Properties.BarcodeFormat))
            {
                try
                {
                    // The deserialized options are used only to prove that the text parses.
                    var options = JsonConvert.DeserializeObject<BarCodeBuilder>(env.ObjVerEx.GetPropertyText(PDFProcessor.Properties.BarcodeFormat), new BarCodeBuilderJsonConverter(new[]{ typeof(BarCodeBuilder)}));
                }
                catch (Exception ex)
                {
                    var prop = env.Vault.PropertyDefOperations.GetPropertyDef((int) PDFProcessor.Properties.BarcodeFormat);
                    throw new Exception(String.Format(TextResources.PDFProcessingBarcodeFormatParseError, prop.Name), ex);
                }
            }

            if (env.ObjVerEx.HasValue(PDFProcessor.Properties.BarcodeValue))
            {
                var barcodeText = env.ObjVerEx.GetPropertyText(PDFProcessor.Properties.BarcodeValue);
                OverlayProcessing.ValidateBarcodeText(env.Vault, barcodeText);
            }

        }

        [VaultExtensionMethod("PDFProcessor.GenerateToTempFile", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string HandlerGenerateToTempFile(EventHandlerEnvironment env)
		{
			// Parameters: [1] target ObjVer, [2] instruction ObjVer, [3] output path. The output
			// path must lie under the temp directory and must not exist yet.
			if (env.InputParams == null || env.InputParams.Count < 4)
			{
				throw new ArgumentException();
			}

			var targetEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));
			var processingInstructionEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[2]));
			var targetFile = env.InputParams[3];
			if (!IsInTempDirectory(targetFile))
			{
				throw new ArgumentException();
			}

			// As in the manual report handler, the instruction is reloaded at its latest version.
			processingInstructionEx = new ObjVerEx(env.Vault,
				env.Vault.ObjectOperations.GetLatestObjVerEx(processingInstructionEx.ObjID, false, false, false));

			var loginAccount = env.Vault.UserOperations.GetLoginAccountOfUser(env.CurrentUserID);

			if (File.Exists(targetFile))
			{
				throw new IOException("The target file exists.");
			}

			// Check user can read instruction and target before starting
			if (!processingInstructionEx.CanCurrentUserRead(env.CurrentUserSessionInfo) || !targetEx.CanCurrentUserRead(env.CurrentUserSessionInfo))
			{
				throw new Exception(TextResources.PDFProcessingNotAllowed);
			}

			if (!processors.ContainsKey(processingInstructionEx.Class))
			{
				throw new Exception(string.Format(TextResources.ManualGenerationNotImplemented, processingInstructionEx.Class));
			}

			IPDFProcessor processor = GetProcessor(targetEx, processingInstructionEx);

			if (processor != null)
			{
				// write to disk and not database
                using (var tempFile = processor.ProcessObjectToTempResults(targetEx, processingInstructionEx, loginAccount, new RenditionTracker()))
                {
                    // The processor's temp file is moved to the requested path, so the output
                    // stays on disk and is not added to the vault.
                    System.IO.File.Move(tempFile.Path, targetFile);
                }

                // Completed is false and OutputFile holds the path, which tells the caller the
                // result is a file rather than a vault object.
                var output = new
				{
					Success = true,
					Completed = false,
					Filename = string.Empty,
					OutputFile = targetFile
				};
				return JsonConvert.SerializeObject(output);
			}

			throw new Exception("PDF processor is not implemented for this object.");
		}

		[VaultExtensionMethod("PDFProcessor.ConcatenateToTempFile", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string HandlerConcatenateToTempFile(EventHandlerEnvironment env)
		{
			// InputParams[1] is the output path and every later parameter is a source PDF; with
			// exactly three parameters, a single source is passed through the concatenation.
			if (env.InputParams == null || env.InputParams.Count < 3)
			{
				throw new ArgumentException();
			}

			var targetFile = env.InputParams[1];
			if (!IsInTempDirectory(targetFile))
			{
				throw new ArgumentException();
			}

			if (File.Exists(targetFile))
			{
				throw new IOException("The target file exists.");
			}

			var tempFiles = new List<AutoTempFile>();

			// Each source must be under the temp directory, end in .pdf in any letter case, and
			// exist.
			for (int p = 2; p < env.InputParams.Count; p++)
			{
				string pdfFile = env.InputParams[p];
				if (!IsInTempDirectory(pdfFile))
				{
					throw new ArgumentException();
				}
				if (System.IO.Path.GetExtension(pdfFile).ToLower() != ".pdf")
				{
					throw new Exception($"The source file ({pdfFile}) is not a PDF.");
				}

				if (!System.IO.File.Exists(pdfFile))
				{
					throw new FileNotFoundException(pdfFile);
				}

				// Sources are wrapped as AutoTempFile so they can be passed to ConcatenatePdfs.
				tempFiles.Add(AutoTempFile.Attach(pdfFile));
			}

			var temp = Utilities.ConcatenatePdfs(tempFiles, this.UsePdfTronForConcatenation,-1);

			// Sources are detached once concatenation has finished, and Detach on the result gives
			// the path that is moved to the target.
			foreach (var tempFile in tempFiles)
			{
				tempFile.Detach();
			}

			System.IO.File.Move(temp.Detach(), targetFile);

			var output =
				new
				{
					Success = true,
					Completed = false,
					Filename = string.Empty,
					OutputFile = targetFile
				};
			return JsonConvert.SerializeObject(output);
		}

		/// <summary>
		/// Compares full paths without regard to case against the full temp path. Example: with a
		/// temp root of C:\Temp\, C:\Temp\a.pdf passes, while C:\Temp\..\a.pdf normalizes to
		/// C:\a.pdf and fails.
		/// </summary>
		private static bool IsInTempDirectory(string path)
		{
			var tempRoot = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
			return System.IO.Path.GetFullPath(path).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Generates output for one target into a temp file; when no processor handles the
		/// instruction's class, AutoTempFile.Empty is returned instead of an exception.
		/// </summary>
		public AutoTempFile ProcessToTemp(ObjVerEx targetObject, ObjVerEx processingInstruction, LoginAccount loginAccount, RenditionTracker renditionTracker)
		{
			var processor = GetProcessor(targetObject, processingInstruction);

			if (processor != null)
			{
				return processor.ProcessObjectToTempResults(targetObject, processingInstruction, loginAccount, renditionTracker);
			}

			return AutoTempFile.Empty;
		}
        
	    /// <summary>
	    /// Each object in the instruction's SupportReport property is treated as an instruction of
	    /// its own. XML for the same target is built with that instruction's process config, and
	    /// its direct-references and indirect-references sections are merged into this document's
	    /// root object node.
	    /// </summary>
	    private void ProcessSupportingReports(XmlDocument xmlSource, ObjVerEx processingInstruction, ObjVerEx targetObjVerEx)
		{
			if (!PDFProcessor.Properties.SupportReport.IsResolved) return;

			var propertyValue = processingInstruction.GetProperty(PDFProcessor.Properties.SupportReport);
			if (propertyValue == null || propertyValue.Value.IsNULL())
			{
				return;
			}

			// The root object element receives the merged sections.
			var targetNode = xmlSource.SelectSingleNode("object");

			foreach (Lookup lookup in propertyValue.Value.GetValueAsLookups())
			{
				var processConfig = GetXmlProcessConfigForProcessingInstruction(new ObjVerEx(targetObjVerEx.Vault, lookup.ObjectType, lookup.Item, lookup.Version));
				var supportReportXml = Utilities.CreateXmlDocument(targetObjVerEx, processConfig);
			
				MergePropertyXmlNodes(targetNode, supportReportXml.SelectSingleNode("object"), "direct-references");
				MergePropertyXmlNodes(targetNode, supportReportXml.SelectSingleNode("object"), "indirect-references");
			}
		}

		/// <summary>
		/// The source section is first imported into the target's document, because a node from
		/// another XmlDocument cannot be appended directly. If the target has no such section, the
		/// whole import is appended; otherwise children are moved across one at a time.
		/// </summary>
		private void MergePropertyXmlNodes(XmlNode toNode, XmlNode fromNode, string subKey)
		{
			var target = toNode.SelectSingleNode(subKey);
			var source = fromNode.SelectSingleNode(subKey);

			if (source == null) return;

			var safelyImportedSourceNode = toNode.OwnerDocument.ImportNode(source, true);

			if (target == null)
			{
				toNode.AppendChild(safelyImportedSourceNode);
				return;
			}

			// Each pass removes the first child, either because AppendChild moves it into target
			// or because RemoveChild drops it as a guid duplicate, so the loop ends when the
			// imported section is empty. Example: target holds guid A, source holds A and B; A is
			// dropped and B is appended.
			while (safelyImportedSourceNode.ChildNodes.Count > 0)
			{
				var guid = safelyImportedSourceNode.ChildNodes[0].Attributes["guid"];

				// Check the data is unique
				if (target.SelectSingleNode("object[@guid='" + guid.Value + "']") == null)
				{
					target.AppendChild(safelyImportedSourceNode.ChildNodes[0]);
				}
				else
				{
					safelyImportedSourceNode.RemoveChild(safelyImportedSourceNode.ChildNodes[0]);
				}
			}
		}

		/// <summary>
		/// The instruction's process config drives Utilities.GetPropertyXml for the target, and the
		/// supporting reports are then merged into the result.
		/// </summary>
		public XmlDocument GetPropertyXml(ObjVerEx targetObject, ObjVerEx processingInstruction,  LoginAccount loginAccount)
		{
			var processConfig = GetXmlProcessConfigForProcessingInstruction(processingInstruction);

			var targetXmlDocument = Utilities.GetPropertyXml(targetObject, processConfig, loginAccount);
			
			this.ProcessSupportingReports(targetXmlDocument, processingInstruction, targetObject);
			return targetXmlDocument;
		}

		#region IPDFProcessor Implementation
		
		/// <summary>
		/// Locates all PDF processing instruction objects (indirect)
		/// that should refer to the current object by backward indirection.
		/// </summary>
		/// <param name="targetObject">The object by which such instructions could be referred to.</param>
		/// <returns>The list of instructions.</returns>
		/// Remark: Uses attributes of target object to determine how to search.   These include:
		///		- Indirection property.
		///		- Indirecion layer.
		private List<ObjVerEx> GetIndirectPdfProcessingObjects(ObjVerEx targetObject)
		{
			// Two-step lookup: each object the target references through ReferenceProperties is
			// checked for instructions that it references through InstructionReferences, and those
			// instructions are filtered by the target's workflow and state.
			var processingInstructions = new List<ObjVerEx>();
			if (!Config.ReferenceProperties.IsNullOrEmpty())
			{
				try
				{
					// Go through reference layers
					foreach (var referenceObject in Utilities.GetExistingDirectReferencesEx(targetObject, Config.ReferenceProperties, false))
					{
						// Go to the layer of Instructions
						var instructions = Utilities.GetExistingDirectReferencesEx(referenceObject,
							Config.InstructionReferences, false);
						if (instructions.Count > 0)
						{
							processingInstructions.AddRange(FilterByWorkflowStateValidity(targetObject, instructions));
						}
					}
				}
				catch (Exception ex)
				{
					// Errors while walking references are swallowed, and whatever was collected so
					// far is kept, except when the inner exception is an ArgumentException, which
					// is rethrown.
					if (ex.InnerException is ArgumentException)
					{
						throw;
					}
				}
			}
			return processingInstructions.Distinct().ToList();
		}

		/// <summary>
		/// Filter instructions by target workflow.
		/// </summary>
		/// <param name="targetObject">The target object.</param>
		/// <param name="processingInstruction">The list of processing instructions to be filtered.</param>
		/// <returns>The filtered list of instructions.</returns>
		private List<ObjVerEx> FilterByWorkflowStateValidity(ObjVerEx targetObject, List<ObjVerEx> processingInstruction)
		{
			// Keeps the instructions whose workflow and state limits admit the target; the
			// target's workflow and state are read once for all instructions.
			var validInstructions = new List<ObjVerEx>();
			var workflowId = targetObject.Workflow;
			var stateId = targetObject.State;
			foreach (var instruction in processingInstruction)
			{
				// Avoid duplicates
				if (!validInstructions.Contains(instruction))
				{
					// An instruction flagged RequireStateChange is skipped on an update unless the
					// target is entering a state or its status is already Processing. On a first
					// version, with no previous version, the flag is not applied here.
					if (PDFProcessor.Properties.RequireStateChange.IsResolved && Utilities.GetVariableValue(instruction, false, PDFProcessor.Properties.RequireStateChange, false)
					    && targetObject.PreviousVersion != null)
					{
						if (!targetObject.IsEnteringState
						    && !targetObject.HasLookup(PDFProcessor.Properties.PDFStatus,
							    PDFProcessor.PDFStatus.Processing.ID))
						{
							continue;
						}
					}

					// Make sure that target is within an appropriate workflow
					if (PDFProcessor.Properties.InstructionValidWorkflows.IsResolved)
					{
						// An empty valid-workflow list admits every workflow. A non-empty list
						// must contain the target's workflow, and then an empty or matching
						// valid-state list admits the instruction. Example: workflows {5} and
						// states {12}: workflow 5 state 12 passes, state 13 fails, workflow 6
						// fails.
						var validWorkflows = instruction.GetLookups(PDFProcessor.Properties.InstructionValidWorkflows);
						if (validWorkflows.Count == 0)
						{
							validInstructions.Add(instruction);
						}
						else
						{
							if (validWorkflows.GetLookupIndexByItem(workflowId) != -1)
							{
								// Make sure that target is within an appropriate state
								if (PDFProcessor.Properties.InstructionValidStates.IsResolved)
								{
									var validStates = instruction.GetLookups(PDFProcessor.Properties.InstructionValidStates);
									if (validStates.Count == 0 || validStates.GetLookupIndexByItem(stateId) != -1)
										validInstructions.Add(instruction);
								}
								else
								{
									validInstructions.Add(instruction);
								}
							}
						}
					}
					else
					{
						// If the valid-workflows property is not in the vault, no workflow limit
						// applies.
						validInstructions.Add(instruction);
					}
				}
			}
			return validInstructions;
		}

		/// <summary>
		/// Checks the given object to ensure that it is a probable candidate for the preliminary validation.
		/// </summary>
		/// <param name="env">The event environment.</param>
		/// <returns>True if the object should be considered.</returns>
		private bool ObjectPassesPreliminaryChecks(EventHandlerEnvironment env)
		{
			// An object with no status is always a candidate. Succeeded blocks processing. Failed
			// blocks only check-ins by the server, so a user's edit to a failed object lets it be
			// tried again.
			if (!env.ObjVerEx.HasProperty(PDFProcessor.Properties.PDFStatus))
			{
				return true;
			}

			if (env.ObjVerEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Succeeded.ID))
			{
				return false;
			}

			if (env.ObjVerEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Failed.ID) && env.CurrentUserID == Constants.MFServerUserID)
			{
				return false;
			}

			return true;
		}

		///<summary>
		/// Get PDF rendition instructions that are relevant to the given object, ignoring any that do not apply, based on the state of the object.
		///</summary>
		/// <param name="targetEx">Object to be tested.</param>
		/// <param name="matchingInstructions">List of instructions to filter.</param>
		/// <returns>Filtered list of object references.</returns>
		private List<ObjVerEx> GetValidInstructions(ObjVerEx targetEx, List<ObjVerEx> matchingInstructions)
		{
			// Second filter, applied in HandlerPreCheckIn. Instructions flagged RequireStateChange
			// pass only while the target is entering a state listed on the instruction, or any
			// state when none are listed; other instructions pass. In both cases
			// FailurePreventsProcessing can veto.
			List<ObjVerEx> validInstructions = new List<ObjVerEx>();

			foreach (var instruction in matchingInstructions)
			{
				bool isValid = false;

				if (PDFProcessor.Properties.RequireStateChange.IsResolved && instruction.HasPropertyFlag(PDFProcessor.Properties.RequireStateChange, false))
				{
					if (targetEx.IsEnteringState)
					{
						// Check state:
						CyviRelAPI.Lookups states = null;
						if (PDFProcessor.Properties.InstructionValidStates.IsResolved)
						{
							states = instruction.GetLookups(PDFProcessor.Properties.InstructionValidStates);
						}
						
						// Example: with valid states {12}, entering state 12 passes, entering 13
						// does not, and a check-in that enters no state never passes.
						if (states == null || states.Count == 0 || states.Cast<Lookup>().Any(x => targetEx.State == x.Item))
						{
							isValid = true;
							if (this.FailurePreventsProcessing(targetEx))
							{
								isValid = false;
							}
						}
					}
				}
				else
				{
					isValid = true;
					if (this.FailurePreventsProcessing(targetEx))
					{
						isValid = false;
					}
				}

				if (isValid)
					validInstructions.Add(instruction);
			}

			return validInstructions;
		}

		/// <summary>
		/// True only when the target is not entering a state and both this version and the previous
		/// one are Failed. A fresh failure, or a state transition, is not vetoed, so an object that
		/// is still failed is not retried on every ordinary check-in.
		/// </summary>
		private bool FailurePreventsProcessing(ObjVerEx targetEx)
		{
			// If failed and not creating, exclude
			if (targetEx.IsEnteringState == false)
			{
				// Always allow conversion of failed, unless already failed.
				if (targetEx.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Failed.Guid)
				    && targetEx.PreviousVersion != null
				    && targetEx.PreviousVersion.HasLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Failed.Guid))
				{
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Provides the list of <see cref="ObjVerEx"/>s that correspond to the
		/// related PDF processing instructions objects.
		/// </summary>
		/// <param name="targetObject">The object by which such instructions could be referred to.</param>
		/// <returns>The <see cref="ObjVerEx"/> objects.</returns>
		/// Remark: Uses attributes of target object to determine how to search.   These include:
		///		- Indirection property.
		///		- Indirection layer.
		private void GetPdfProcessingInstructions(ObjVerEx targetObject, out List<ObjVerEx> objects)
		{
			// Objects of the configured intermediate types never get instructions of their own; an
			// empty list is returned for them.
			var processingInstructions = new List<ObjVerEx>();

			if (this.Config.IntermediateObjectTypes != null && Config.IntermediateObjectTypes.Contains(targetObject.ObjVer.Type))
			{
				objects = processingInstructions;
				return;
			}
			// Get those objects that refer to the target object (direct)
			var instructions = Utilities.GetExistingDirectReferencesEx(targetObject, Config.InstructionReferences, false);
			if (instructions.Count > 0)
			{
				processingInstructions = this.FilterByWorkflowStateValidity(targetObject, instructions);
			}

			// Go through indirect layers to create processingInstructions
			processingInstructions.AddRange(this.GetIndirectPdfProcessingObjects(targetObject));
			// Direct and indirect results can overlap, so duplicates are removed.
			objects = processingInstructions.Distinct().ToList();
		}

		/// <summary>
		/// Resolve the backwards source object via the property CreatedFrom
		/// </summary>
		/// <param name="targetEx"></param>
		/// <param name="fromExternal"></param>
		/// <returns></returns>
		internal ObjVerEx GetPdfProcessingInstructionFileSourceObjVerEx(ObjVerEx targetEx, out bool fromExternal)
		{
			// Tries the configured CreatedFrom properties in order. The first one the target has
			// that yields a reference returns that reference with fromExternal set to true;
			// otherwise the target itself is the source.
			fromExternal = false;
			if (!this.Config.CreatedFrom.IsNullOrEmpty())
			{
				foreach (var createdFromProperty in this.Config.CreatedFrom)
				{
					if (createdFromProperty != null
					    && targetEx.HasProperty(createdFromProperty))
					{
						var list = Utilities.GetExistingDirectReferences(targetEx, createdFromProperty, false);
						if (list != null && list.Count > 0)
						{
							fromExternal = true;
							return list[0];
						}
					}
				}
			}

			return targetEx;
		}

	    /// <summary>
	    /// Get the object files to use as a source
	    /// </summary>
	    /// <param name="targetObject"></param>
	    /// <param name="processingInstruction"></param>
	    /// <param name="fileSource"></param>
	    /// <param name="fromExternal"></param>
	    internal void GetPdfProcessingInstructionFileSource(ObjVerEx targetObject,
		    ObjVerEx processingInstruction, out ObjectFiles fileSource, out bool fromExternal)
	    {
		    fileSource = null;
		    fromExternal = false;

		    var targetEx = GetPdfProcessingInstructionFileSourceObjVerEx(targetObject, out fromExternal);

		    // When this version is a checkout and a checked-in version exists, files are read from
		    // the latest checked-in version; when LatestCheckedInVersion is 0, the checkout itself
		    // is used.
		    if (targetEx.Info.ThisVersionCheckedOut
		        && targetEx.Info.LatestCheckedInVersion != 0)
		    {
			    targetEx = new ObjVerEx(targetEx.Vault, targetEx.Type, targetEx.ID,
				    targetEx.Info.LatestCheckedInVersion);
		    }

		    ObjectFiles listOfFiles = null;
		    listOfFiles = targetEx.Vault.ObjectFileOperations.GetFiles(targetEx.ObjVer);
		    // fileSource stays null when there are no files, and callers test for that.
		    if (listOfFiles.Count >= 1)
		    {
			    fileSource = listOfFiles;
		    }
	    }

        /// <summary>
        /// Passed to ConcatenatePdfs by HandlerConcatenateToTempFile.
        /// </summary>
        public bool UsePdfTronForConcatenation { get; private set; }

        [VaultExtensionMethod("PDFProcessor.StartSynchronousPdfProcessing", RequiredVaultAccess = MFVaultAccess.MFVaultAccessNone)]
		public string HandlerStartSynchronousPdfProcessing(EventHandlerEnvironment env)
        {
            // InputParams[0] must be this method's own name and [1] the target ObjVer string; the
            // result is the object's latest ObjVer, as a string, after processing.
            if (env.InputParams == null || env.InputParams.Count < 2)
            {
                throw new ArgumentException();
            }

            if (env.InputParams[0] != "PDFProcessor.StartSynchronousPdfProcessing")
            {
                throw new ArgumentException();
            }
            
            ObjVerEx targetEx = new ObjVerEx(env.Vault, MFUtils.ParseObjVerString(env.InputParams[1]));

			var result = this.ProcessPdfTaskSynchronously(env.Vault, targetEx);
	            return MFUtils.ObjVerString(result);
        }
        #endregion // IPDFProcessor Implementation

        /// <summary>
        /// Returns the ObjID strings of targets with waiting or in-progress tasks; versions are
        /// dropped, so a task for any version of an object counts.
        /// </summary>
        List<string> GetWaitingAndInProgressTaskTargets()
	    {
			return new TaskQuery().Queue(QueueId)
				.TaskState(MFTaskState.MFTaskStateWaiting, MFTaskState.MFTaskStateInProgress)
				.FindTasks<ProcessPdfDirective>(this.TaskManager)
				.Select(t => MFUtils.ObjIDString(MFUtils.ParseObjVerString(t.Directive.ObjVerEx).ObjID)).ToList();  
	    }

        /// <summary>
        /// Adds a blocking menu command to the configuration domain that calls
        /// PDFProcessor.RetryPendingTargets.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetCustomCommands(ModuleConfigurationStatus status)
    	{
    		var cand = base.GetCustomCommands(status);

    		cand.Add(new ConfigurationDomainCommand
    		{
    			ID = "PDFProcessor.RetryPendingTargets",
    			DisplayName = TextResources.PdfRecreateTasks, HelpText = TextResources.PdfRecreateTasks_Help,
    			ExtensionMethod = new MethodSourceDefinition(new VaultExtensionMethodSource
    			{
    				Read = ComplianceKitDomainHelper.GetExtMethodCall("PDFProcessor.RetryPendingTargets")
    			}),
    			Blocking = true,
    			Locations = new List<ICommandLocation>()
    			{new DomainMenuCommandLocation(100, "plusthick", false, false)}
    		});
    		return cand;
    	}

    	/// <summary>
    	/// Requeues objects stranded in Pending or Processing status. It searches non-deleted
    	/// objects with either status that are checked out to the server user, skips those that
    	/// already have a task, and queues a task for each of the rest, crediting the calling user.
    	/// The loop stops early if the application stops running, and the number of queued tasks
    	/// goes into the message.
    	/// </summary>
    	[VaultExtensionMethod("PDFProcessor.RetryPendingTargets", RequiredVaultAccess = MFVaultAccess.MFVaultAccessInternalUser)]
	    public string HandlerRequeuePendingObjects(EventHandlerEnvironment env)
	    {
			int processedCount = 0;
			// The task list is read once before the search, so tasks created in this loop are not
			// in it.
			var searches = this.GetWaitingAndInProgressTaskTargets();
			// Query for Pending and Processing PDF, but not task created or task in progress
			var finder = new MFSearchBuilder(this.ModuleManager.PermanentVault);
			finder.Deleted(false);
			var items = new LookupsClass();
			items.Add(-1, new Lookup() { Item = PDFProcessor.PDFStatus.Pending.ID });
			items.Add(-1, new Lookup() { Item = PDFProcessor.PDFStatus.Processing.ID });
			finder.Property(PDFProcessor.Properties.PDFStatus, MFDataType.MFDatatypeMultiSelectLookup, items);
			finder.Status(MFStatusType.MFStatusTypeCheckedOutTo, MFDataType.MFDatatypeLookup, Constants.MFServerUserID);
			
			var potentials = finder.Find();

			foreach (ObjectVersion pending in potentials)
			{
				// If the application/ worker is shutting down, stop trying to create tasks.
				if (ModuleManager.ApplicationRunningStatus != ApplicationRunningStatus.ApplicationRunning) break;

				// Skip objects that already have tasks
				if (searches.Contains(MFUtils.ObjIDString(pending.ObjVer.ObjID))) continue;

				CreateApplicationTask(env.Vault,
						pending.ObjVer,
						env.CurrentUserID);
				++processedCount;
			}

			var output = new ConfigurationDomainCommandResponse();
			string message;
			if (processedCount > 0)
			{
				message = string.Format(TextResources.PdfRecreate_TasksAdded, processedCount);
			}
			else
			{
				message = TextResources.PdfRecreate_NoneFound;
			}

			output.Directives.Add(new ClientDirective.ShowMessage {Message = message});
			return JsonConvert.SerializeObject(output);
		}

		/// <summary>
		/// Process the given object immediately and store the first generated PDF as its file.
		/// </summary>
		/// <param name="vaultRef">The vault.</param>
		/// <param name="objVerEx">The object to process.</param>
		/// <returns>The latest version of the object, or null on failure.</returns>
		private ObjVer ProcessPdfTaskSynchronously(Vault vaultRef, ObjVerEx objVerEx)
		{
			// Runs all instructions for the object at once instead of through the queue, then
			// stores the first generated file on the object itself. The file is added when the
			// object has no files; otherwise an existing file's content is replaced and the file
			// renamed. Any exception is logged and null is returned.
			try
			{
				Exception exception = null;
				bool retry = false;
				objVerEx.Refresh();
				logger?.Debug($"Resolved object for processing synchronously. {objVerEx:l}");

				CommitActivities commits = null;
				try
				{
					commits = new CommitActivities(objVerEx);
					this.ExecuteProcessingForObject(commits, out retry, out exception);

					// Nothing is written when processing failed or produced no activities; the
					// latest version is still returned.
					if (exception == null && commits.Activities.Count > 0)
					{
						string filePath = string.Empty;
						string fileName = string.Empty;

						// Only the first ReportObjectCreation activity supplies the file: its
						// first entry gives the name (Item2) and the temp path (Item3).
						foreach (IObjectActivity activity in commits.Activities)
						{
							if (activity is ReportObjectCreation creation)
							{
								var firstFile = creation.FileNamesAndPaths.FirstOrDefault();
								filePath = firstFile.Item3.Path;
								fileName = firstFile.Item2;
								break;
							}
						}

						// A missing name or path becomes an exception, which the outer catch logs
						// before null is returned.
						if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(fileName))
						{
							throw new ArgumentNullException();
						}

						objVerEx.CheckOut();
						var files = vaultRef.ObjectFileOperations.GetFiles(objVerEx.ObjVer);
						if (files.Count == 0)
						{
							vaultRef.ObjectFileOperations.AddFile(objVerEx.ObjVer, fileName, "pdf", filePath);
						}
						else
						{
							vaultRef.ObjectFileOperations.UploadFile(files[1].ID, files[1].FileVer.Version, filePath);
							vaultRef.ObjectFileOperations.RenameFile(objVerEx.ObjVer, files[1].FileVer, fileName, "pdf", false);
						}

						// Passing the server ID makes SetLastMod use the first non-server modifier
						// found in the history.
						SetLastMod(objVerEx, Constants.MFServerUserID);
						objVerEx.CheckIn("", -1);
					}
				}
				finally
				{
					// Failures while cleaning up temp files are logged as warnings and do not
					// change the result.
					if (commits != null)
					{
						try
						{
							commits.Cleanup();
						}
						catch (IOException ex)
						{
							SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, "Cleanup of temporary PDF files failed.", ex);
						}
					}
				}

				return vaultRef.ObjectOperations.GetLatestObjVer(objVerEx.ObjID, false, true);
			}
			catch (Exception ex)
			{
				ReportErrorWithObjectId(ex, objVerEx, TextResources.UngracefulExceptionNote);
			}

			return null;
		}

		/// <summary>
		/// Prefixes the message with the object's ID, appends the optional note after a blank line,
		/// and writes to both the logger and the event log.
		/// </summary>
		private void ReportErrorWithObjectId(Exception ex, ObjVerEx objVerEx, string message = null)
		{
			string errorText = string.Format(TextResources.GenericErrorPrefix, MFUtils.ObjIDString(objVerEx.ObjID));
			if (message != null)
			{
				errorText = errorText + "\n\n" + message;
			}

			logger?.Warn(ex, $"{errorText}");
			SysUtils.ReportErrorToEventLog(ModuleManager.EventSourceIdentifier, errorText, ex);
		}

		/// <summary>
		/// When a processor handles the instruction's class, it supplies the config. Otherwise a
		/// default config is built from the instruction's own values, with the configured
		/// alternative-concatenator setting.
		/// </summary>
		public XMLProcessConfig GetXmlProcessConfigForProcessingInstruction(ObjVerEx processingInstruction)
		{
			var processor = GetProcessor(null, processingInstruction);
			if (processor != null)
			{
				return processor.GetXmlProcessConfig(processingInstruction);
			}

			var processConfig = new XMLProcessConfig { UsePdfTronForConcatenation = Config.UseAlternativePDFConcatenator };
			processConfig.AssignFromObject(processingInstruction);
			return processConfig;
		}

		/// <summary>
		/// Collects the work for every instruction into activities without committing anything.
		/// Instructions are gathered without the check-in filters, and each one with a registered
		/// processor adds its activities. Any exception is turned into retry and failureException
		/// by HandleException instead of being thrown.
		/// </summary>
		private void ExecuteProcessingForObject(CommitActivities activities, out bool retry, out Exception failureException)
		{
			retry = false;
			failureException = null;
			try
			{
				logger?.Debug($"Resolving file sources.");
				activities.Log("Resolving file sources.");
				bool fromExternal;
				ObjectFiles fileSource = null;
				GetPdfProcessingInstructionFileSource(activities.SourceObject, null, out fileSource, out fromExternal);

				logger?.Debug($"Resolving processing instructions.");
				activities.Log("Resolving processing instructions.");
				List<ObjVerEx> instructions = null;
				GetPdfProcessingInstructions(activities.SourceObject, out instructions);
				logger?.Debug($"{instructions.Count} processing instructions(s) resolved.");

				foreach (var instruction in instructions)
				{
					var processor = GetProcessor(activities.SourceObject, instruction);
					if (processor != null)
					{
						logger?.Debug($"Processing instructions. ", $"Type:{processor.GetType().Name} ", $"Instructions:{instruction}");
						processor.ProcessObject(activities.SourceObject, instruction, null, activities);
					}
				}
			}
			catch (Exception ex)
			{
				HandleException(activities.SourceObject, ex, out retry, out failureException);
			}
		}

		public void CommitChangesToVault(CommitActivities activities, out bool retry, out Exception failureException)
		{
			retry = false;
			failureException = null;
			// A check-in activity carrying the Succeeded status is added after the processors'
			// activities, before anything is executed.
			activities.AddActivity(new CheckInTargetObject(PDFProcessor.PDFStatus.Succeeded.Guid));
			try
			{
				// There are at most two attempts. The first failure that allows a retry, a
				// PDFProcessorException with Retry set or an IOException, waits one second and
				// tries again. Example: attemptsLeft goes from 2 to 1 on entry, a retriable
				// failure sleeps, the next pass leaves 0, and any failure then reaches the outer
				// catch.
				int attemptsLeft = 2;
				while (attemptsLeft-- > 0)
				{
					try
					{
						logger?.Debug($"Committing changes.");
						// All activities run inside one transaction, and completion is reported to
						// the configuration only after that transaction has run.
						GetTransactionRunner().Run(vault =>
						{
							activities.ExecuteAll(vault);
						});

						Config.OnProcessingCompleted(activities.Job.Directive, new TaskProcessingJobEventArgs
						{
							Result = TaskProcessingJobResult.Complete,
							Status = activities.Job.GetStatus(),
							TaskInfo = activities.Job.TaskInfo
						});
						return;
					}
					catch (PDFProcessorException ex)
					{
						if (ex.Retry && attemptsLeft > 0)
						{
							ReportErrorWithObjectId(ex, activities.SourceObject, "Failed to commit changes. Retrying again in 1 second.");
							System.Threading.Thread.Sleep(1000);
						}
						else
						{
							throw;
						}
					}
					catch (IOException ex) when (attemptsLeft > 0)
					{
						ReportErrorWithObjectId(ex, activities.SourceObject, "File in use during commit, retrying in 1 second.");
						System.Threading.Thread.Sleep(1000);
					}
				}
			}
			catch (Exception ex)
			{
				HandleException(activities.SourceObject, ex, out retry, out failureException);
			}
		}

		/// <summary>
		/// Every failure is retryable except a PDFProcessorException whose Retry is false.
		/// COM-restored exceptions are unwrapped for that test, while the exception logged and
		/// returned is the one passed in.
		/// </summary>
		public void HandleException(ObjVerEx objVerEx, Exception ex, out bool retry, out Exception failureException)
		{
			retry = true;
			Exception originalException = ex;
			if (ex is RestoredComException restoredException)
			{
				originalException = restoredException.OriginalException;
			}

			if (originalException is PDFProcessorException pdfException && !pdfException.Retry)
			{
				retry = false;
			}

			ReportErrorWithObjectId(ex, objVerEx);
			failureException = ex;
		}

	    /// <summary>
	    /// Walks the object's history, skipping the current version, and returns the first
	    /// non-server LastModifiedBy it finds. If every other version was modified by the server,
	    /// or there are no other versions, the server ID is returned.
	    /// </summary>
	    public static int GetOriginalUser(ObjVerEx doc)
		{
			int originalUser = Constants.MFServerUserID;
			foreach (var ver in doc.History)
			{
				if (ver.Version != doc.Version)
				{
					originalUser = ver.GetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy)
						.Value.GetLookupID();
					if (originalUser != Constants.MFServerUserID)
					{
						break;
					}
				}
			}

			return originalUser;
		}
        
        /// <summary>
        /// Task handler for one object. The object must still be checked out to this user at the
        /// queued version; its status is set to Processing, every instruction's activities are
        /// gathered, and they are committed under singleCommitLock. A failure requeues while retry
        /// is allowed and RequeueCount is below PDFConversionRetryCount; otherwise the object is
        /// set Failed, checked in, and the task is aborted.
        /// </summary>
        [TaskProcessor(QueueId, ProcessPdfTaskTypeId, TransactionMode = TransactionMode.Full, MaxRetries = 0, MaxRequeues = -1)]
        public void ProcessTask(ITaskProcessingJob<ProcessPdfDirective> job)
		{
			job.ThrowOnUpdateBehavior = JobThrowOnUpdateFlags.Abort;
			// Failure notifications are passed on to the configuration.
			job.Failed += (s, e) =>
			{
				// Not miuch we can do if the job has failed.
				Config.OnProcessingFailed(job.Directive, e);
			};
			
			ObjVerEx targetObjverEx = null;

			try
			{
				ObjVer objVer = MFUtils.ParseObjVerString(job.Directive.ObjVerEx);

				targetObjverEx = ObjVerEx.Latest(job.Vault, objVer.ObjID);
				targetObjverEx.EnsureLoaded();

				logger?.Debug($"Resolved object for processing. {targetObjverEx:l}");
				// Aborts if the object was checked in or its version no longer matches, for
				// example when the task names version 7 but the latest is 8.
				if (!targetObjverEx.Info.ObjectCheckedOutToThisUserOnAnyComputer ||
				    targetObjverEx.Version != objVer.Version)
				{
					throw new Exception(string.Format(TextResources.PDFProcessor_ObjectIsNotCheckoutOutToMFServer,
						targetObjverEx));
				}
			}
			catch (Exception ex)
			{
				// Failures to resolve the object abort the task without changing the object.
				throw new AppTaskException(TaskProcessingJobResult.Abort, ex);
			}

			// Failsafe in case the task is requeued.
			if (job.Directive.RequeueCount > this.Config.PDFConversionRetryCount)
			{
				// Example: with PDFConversionRetryCount 3, a directive already requeued 4 times is
				// marked Failed and aborted here.
				SetObjectFailedAndCheckIn(targetObjverEx, job.Directive.UserId);
				throw new AppTaskException(TaskProcessingJobResult.Abort,
					$"Max number of requeues exceeded.  Task:{job.TaskInfo.TaskID}, ObjVer:{targetObjverEx}");
			}

			// Reset the status so that it doesn't cascade.  We need a status to run the tasks however.
			targetObjverEx.SetLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Processing.ID);
			targetObjverEx.SaveProperties();

			bool retry = false;
			Exception exception = null;
			// The directive's user becomes the original user for authorship, and the job is kept
			// so completion can be reported from CommitChangesToVault.
			CommitActivities commits = new CommitActivities(targetObjverEx) {OriginalUser = job.Directive.UserId, Job = job};
			try
			{
				this.ExecuteProcessingForObject(commits, out retry, out exception);

				// An abort requested during processing stops the task before anything is
				// committed.
				job.ThrowIfJobAbortRequested();

				if (exception == null)
				{
					// Complete the processing using the new target objvere
					lock (singleCommitLock)
					{
						this.CommitChangesToVault(commits, out retry, out exception);
					}
				}
			}
			finally
			{
			    try
			    {
			        commits.Cleanup();
			    }
			    catch (IOException ex)
			    {
			        SysUtils.ReportWarningToEventLog(QMSCore.EventSourceId, "Cleanup of temporary PDF files failed.", ex);
			    }
			}

			if (exception != null)
			{
			    // A Fatal AppTaskException is thrown again with Fatal behavior, so it is neither
			    // requeued nor marked Failed here.
			    if (exception is AppTaskException ate && ate.Behavior == TaskProcessingJobResult.Fatal)
			    {
			        throw new AppTaskException(ate.Behavior, ate);
			    }
				// Example: with PDFConversionRetryCount 3, the task is requeued at RequeueCount 0,
				// 1 and 2; at 3 the object is marked Failed and the task aborted.
				if (retry && job.Directive.RequeueCount < this.Config.PDFConversionRetryCount)
				{
					throw new AppTaskException(TaskProcessingJobResult.Requeue, exception);
				}

				SetObjectFailedAndCheckIn(targetObjverEx, job.Directive.UserId);
				throw new AppTaskException(TaskProcessingJobResult.Abort, exception);
			}
		}

		/// <summary>
		/// Inside a new transaction, rebuilds the object from its already loaded info and
		/// properties against that transaction's vault, sets Failed, and checks it in as userId,
		/// which is 0 when omitted.
		/// </summary>
		private void SetObjectFailedAndCheckIn(ObjVerEx objVerEx, int userId = 0)
		{
			GetTransactionRunner().Run(vault =>
			{
				ObjVerEx targetObjVerExToCheckIn = new ObjVerEx(vault,objVerEx.Info, objVerEx.Properties);
				targetObjVerExToCheckIn.SetLookup(PDFProcessor.Properties.PDFStatus, PDFProcessor.PDFStatus.Failed.ID);
				targetObjVerExToCheckIn.SaveProperties();
				targetObjVerExToCheckIn.CheckIn("", userId);
			});
		}

		/// <summary>
		/// Unload the metadata domain
		/// </summary>
		private void Unload()
		{
			// Clears the generator and unloads and forgets the domain, so the next
			// CreateCompatibility starts from scratch.
			lock (memberLock)
			{
				pdfGenerator = null;
				if (this.MetadataDomain != null)
				{
					AppDomain.Unload(MetadataDomain);
					this.MetadataDomain = null;
				}
			}
		}
	}
}

/*
 * Event arguments for a PDF processor task. They hold the application task and its data, decoded
 * as UTF-8 text into the ObjVerEx string.
 */
using CyviRel.VAF.Common;
using CyviRel.VAF.Common.ApplicationTaskQueue;
using System;
using System.Text;

namespace CyviRel.ComplianceKit.PDFProcessor
{
    public class PDFProcessorTaskArgs : EventArgs
    {
        public PDFProcessorTaskArgs(ApplicationTask appTask)
        {
            AppTask = appTask;
            ObjVerEx = (appTask.Data.AsString(System.Text.Encoding.UTF8));
        }

        public ApplicationTask AppTask { get; set; }

        public string ObjVerEx { get; set; }
    }
}

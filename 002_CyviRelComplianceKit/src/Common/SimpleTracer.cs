/*
 * Wraps an execution trace so every event is reported under one fixed activity ID, passed in
 * directly or taken from an event handler environment. Start and End emit before and after events.
 * StartDisposable pairs them, so a using block emits End once when it is disposed.
 */
using System;
using CyviRel.VAF;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.Common
{
	public class SimpleTracer
	{
		private class DisposableEvent : IDisposable
		{
			private readonly SimpleTracer tracer;

			private readonly string eventName;

			private bool disposed;

			public DisposableEvent(SimpleTracer tracer, string eventName)
			{
				this.tracer = tracer;
				this.eventName = eventName;
				tracer.Start(eventName);
			}

			public void Dispose()
			{
				// The flag stops a second Dispose from emitting a duplicate after-event.
				if (!disposed)
				{
					tracer.End(eventName);
					disposed = true;
				}
			}
		}

		public IExecutionTrace Tracer { get; }

		public string ActivityId { get; }

		public SimpleTracer(IExecutionTrace tracer, EventHandlerEnvironment env)
			: this(tracer, GetActivityId(env))
		{
		}

		public SimpleTracer(IExecutionTrace tracer, string activityId)
		{
			Tracer = tracer;
			ActivityId = activityId;
		}

		public void Event(string eventName)
		{
			Tracer.TraceCustomEvent(ActivityId, eventName);
		}

		public void Start(string eventName)
		{
			Tracer.TraceBeforeEvent(ActivityId, eventName);
		}

		public IDisposable StartDisposable(string eventName)
		{
			return new DisposableEvent(this, eventName);
		}

		public void End(string eventName, string error = null)
		{
			Tracer.TraceAfterEvent(ActivityId, eventName, error);
		}

		public static string GetActivityId(EventHandlerEnvironment env)
		{
			return env.ActivityID.DisplayValue;
		}
	}
}

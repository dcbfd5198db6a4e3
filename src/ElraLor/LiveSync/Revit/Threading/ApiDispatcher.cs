/*
 * Runs work on Revit's API context from any thread by funnelling actions through one
 * ExternalEvent. InvokeAsync queues a wrapped action and raises the event only if it isn't already
 * pending. Revit later calls Execute, which drains the queue and clears the pending flag under the
 * same lock, so an action queued while draining is either run in that pass or raises a new event.
 * Results, exceptions and cancellation reach callers through TaskCompletionSource tasks.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElraLor.LiveSync.Revit.Threading;

public class ApiDispatcher : IApiDispatcher, IExternalEventHandler
{
    private readonly ExternalEvent externalEvent;

    /// <summary>
    /// True from a successful Raise until Execute finds the queue empty; it is read and written
    /// only under the scheduledActions lock.
    /// </summary>
    private bool eventIsRaised;

    private readonly Queue<Action> scheduledActions = new();

    public ApiDispatcher()
    {
        this.externalEvent = ExternalEvent.Create(this);
    }

    public Task<T> InvokeAsync<T>(Func<T> method, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps awaiting code from resuming inline inside Execute
        // on Revit's thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancels the task at once if the token fires while the action is still queued; the queued
        // wrapper still runs later but finds the token canceled and skips the method.
        var cancellation = cancellationToken.Register(() => {
            tcs.TrySetCanceled(cancellationToken);
        });
        lock (this.scheduledActions) {
            if (!this.eventIsRaised)
            {
                // If Revit does not accept the raise, the exception comes straight out of
                // InvokeAsync, the flag stays false, and nothing is queued.
                var result = this.externalEvent.Raise();
                if (result != ExternalEventRequest.Accepted)
                {
                    throw new InvalidOperationException($"Failed to raise external event: {result}");
                }
                this.eventIsRaised = true;
            }
            scheduledActions.Enqueue(() => {
                try
                {
                    cancellation.Dispose();
                    if (cancellationToken.IsCancellationRequested)
                    {
                        tcs.TrySetCanceled(cancellationToken);
                        return;
                    }
                    var result = method();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });
        }
        return tcs.Task;
    }

    /// <summary>
    /// Revit calls this on its API context; each action runs outside the lock so new work can be
    /// queued meanwhile and is picked up in the same loop.
    /// </summary>
    public void Execute(UIApplication app)
    {
        while (true)
        {
            Action next;
            lock (scheduledActions)
            {
                if (scheduledActions.Count == 0)
                {
                    eventIsRaised = false;
                    break;
                }
                next = scheduledActions.Dequeue();
            }

            next();
        }
    }

    public string GetName()
    {
        return "Lordero API Dispatcher";
    }
}

public static class ApiDispatcherExtensions
{
    /// <summary>
    /// Wraps a void action as a Func returning null so it shares the generic queueing, cancellation
    /// and exception path.
    /// </summary>
    public static Task InvokeAsync(this IApiDispatcher dispatcher, Action method, CancellationToken cancellationToken)
    {
        return dispatcher.InvokeAsync<object?>(() => {
            method();
            return null;
        }, cancellationToken);
    }
}

/*
 * Runs a pipeline's behaviours in three phases for one execution attribute: pre-batch methods on
 * the whole context, then the main behaviour methods on each batch of a split context, then
 * post-batch methods on the merged context. Behaviour methods are found by reflection through
 * their attributes and invoked with the context and a PipeContext that gathers messages. Batches
 * run as concurrent tasks limited by a semaphore, each with its own PipeContext, whose messages
 * are appended to the base one after all batches finish. Errors are caught, recorded as messages
 * and logged; TerminateOnException and TerminateOnMessageError decide whether they stop later
 * behaviours, other batches or the whole call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using quaritor.Neptune.Utils.Logging;

namespace quaritor.Neptune.Pipeline
{
    public static class PipelineProcessesAsync
    {
        /// <summary>
        /// Returns the merged context, the base PipeContext's messages and the merged context's
        /// PropData; with TerminateOnException set, an exception in a pre- or post-batch behaviour
        /// propagates out of this call instead.
        /// </summary>
        public static async Task<PipelineResponse> ProcessPipelineOperation(Type methodExecutionAttributeType,
            NeptunePipeline pipeline,
            IContext context)
        {
            // Base PipeContext for the pre- and post-batch phases; batch messages are copied into
            // it later so the response holds them all.
            PipeContext pipeContext = new PipeContext
                {
                    PipelineId = pipeline.Id
                }
                ;

            // Pre-batch phase: only behaviours with a public method carrying both the execution
            // attribute and PreBatchBehaviourAttribute take part, and they run once on the unsplit
            // context.
            await ProcessBehaviourWithAttribute(methodExecutionAttributeType,
                new List<Type>
                {
                    methodExecutionAttributeType,
                    typeof(PreBatchBehaviourAttribute)
                },
                pipeline,
                pipeContext,
                context);

            List<IContext> contexts = BatchFactory.CreateBatches(context.GetType(),
                                         context,
                                         pipeline.BatchSize);

            // With no batches returned, the whole context is processed as one batch, so the batch
            // phase always runs at least once.
            if (contexts == null || contexts.Count == 0)
            {
                contexts = new List<IContext> { context };
            }

            // One PipeContext per batch, paired by index with contexts, so concurrently running
            // batches never add to the same Messages list.
            List<PipeContext> pipeContexts = contexts.Select(c => new PipeContext
                                             {
                                                 PipelineId = pipeline.Id
                                             })
                                             .ToList();

            await ExecuteBehavioursInBatchesAsync(pipeline,
                methodExecutionAttributeType,
                contexts,
                pipeContexts);

            // Only messages are carried over, appended in batch order; CurrentBehaviourType and
            // any other state of the batch PipeContexts is dropped.
            MergePipeContextsIntoBase(pipeContext,
                pipeContexts);

            // Reassigning context makes the post-batch phase and the response work on the merged
            // result rather than the original input.
            context = BatchFactory.Merge(context,
                contexts);

            // Post-batch phase; its message checks see every merged batch message, so with
            // TerminateOnMessageError set, an error message from any batch ends this phase after
            // the first post-batch method that is invoked.
            await ProcessBehaviourWithAttribute(methodExecutionAttributeType,
                new List<Type>
                {
                    methodExecutionAttributeType,
                    typeof(PostBatchBehaviourAttribute)
                },
                pipeline,
                pipeContext,
                context);

            return ProcessorUtils.CreateResponse(context,
                pipeContext,
                context.PropData);
        }

        internal static void MergePipeContextsIntoBase(PipeContext baseContext,
            List<PipeContext> pipeContexts)
        {
            for (int i = 0; i < pipeContexts.Count; i++)
            {
                PipeContext pipeContext = pipeContexts[i];

                baseContext.Messages.AddRange(pipeContext.Messages);
            }
        }

        private static async Task ExecuteBehavioursInBatchesAsync(NeptunePipeline pipeline,
            Type methodExecutionAttribute,
            List<IContext> contexts,
            List<PipeContext> pipeContexts)
        {
            Logger.Spam($"Pipeline.ExecuteBehavioursInBatchesAsync {methodExecutionAttribute.Name} ContextsCount[{contexts.Count}]");

            List<Task> tasks = new List<Task>();
            // Limits the batches in flight to SequentialBatchSize: with 5 batches and a size of 2,
            // batches 1 and 2 start and the loop waits before starting batch 3 until one of them
            // releases its slot in its finally block.
            SemaphoreSlim semaphore = new SemaphoreSlim(pipeline.SequentialBatchSize);
            ConcurrentQueue<(IContext Context, PipeContext PipeContext)> taskQueueData =
                new ConcurrentQueue<(IContext Context, PipeContext PipeContext)>();

            for (int i = 0; i < contexts.Count; i++)
            {
                taskQueueData.Enqueue((contexts[i], pipeContexts[i]));
            }

            // Behaviours that fail with TerminateOnException set cancel this source, and every batch
            // checks its token before each behaviour.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            while (taskQueueData.TryDequeue(out var taskData))
            {
                await semaphore.WaitAsync();
                    // This will block if the semaphore count is zero

                Task task = GetSemaphoreTaskAsync(pipeline,
                    methodExecutionAttribute,
                    taskData,
                    cancellationTokenSource,
                    semaphore);

                tasks.Add(task);
            }

            try
            {
                // Each batch task catches its own exceptions, so a failing batch does not stop the
                // others unless it cancels the shared token.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex) when (tasks.Any(t => t.Exception != null))
            {
                Logger.LogError("Pipeline.ExecuteBehavioursInBatchesAsync: One or more tasks failed. Allowing other tasks to complete. " +
                                ex.Message);
            }
            catch
            {
                foreach (Task task in tasks.Where(t => !t.IsCompleted))
                {
                    task.Dispose();
                }

                pipeContexts[0]
                    .AddMessage("Batch processing cancelled due to a reported behaviour error",
                        0);
            }
        }

        private static async Task GetSemaphoreTaskAsync(NeptunePipeline pipeline,
            Type methodExecutionAttribute,
            (IContext batchContext, PipeContext pipeContext) taskData,
            CancellationTokenSource cancellationTokenSource,
            SemaphoreSlim semaphore)
        {
            try
            {
                var (batchContext, pipeContext) = taskData;

                // Each batch runs every behaviour of the pipeline in order, not only those picked
                // for the pre- or post-batch phases.
                foreach (IBehaviour behaviour in pipeline.Behaviours)
                {
                    // Set before each behaviour so the PipeContext shows which behaviour is
                    // running during its calls.
                    pipeContext.CurrentBehaviourType = behaviour.GetType();
                    pipeContext.PipelineId = pipeline.Id;
                    // Cancellation is only checked here, between behaviours, so a behaviour
                    // already running finishes; the OperationCanceledException thrown here is
                    // handled by the catch below like any other error.
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    // Main step: the behaviour's first method with the execution attribute and
                    // neither a pre- nor a post-batch attribute, if it has one.
                    await Execute(methodExecutionAttribute,
                            pipeline,
                            behaviour,
                            pipeContext,
                            batchContext)
                        .ConfigureAwait(false);
                    // If TerminateOnMessageError is set, the first message flagged as an error
                    // stops this batch's remaining behaviours; the catch below records and logs it
                    // and does not rethrow.
                    TerminateOnBehaviourError(pipeContext.Messages,
                        pipeline.TerminateOnMessageError);

                    // BehaviourDo methods run after the main method and need no execution
                    // attribute, so they run in every batch whatever execution attribute type was
                    // passed.
                    await Execute(typeof(BehaviourDoAttribute),
                            pipeline,
                            behaviour,
                            pipeContext,
                            batchContext)
                        .ConfigureAwait(false);

                    TerminateOnBehaviourError(pipeContext.Messages,
                        pipeline.TerminateOnMessageError);
                }
            }
            catch (Exception ex)
            {
                string errorString = "NeptunePipeline: Critical Error in " + pipeline.GetType().Name + ": " + ex.Message + "\n------------- Stack Trace Below -------------";

                // The error goes into this batch's own PipeContext and reaches the response
                // through MergePipeContextsIntoBase; it is not rethrown, so this task completes
                // normally for WhenAll.
                taskData.pipeContext.AddMessage(ex.Message,
                    -1);
                Logger.LogError(errorString);
                Logger.LogException(ex);
                if (pipeline.TerminateOnException)
                {
                    // Every later check of the token, in this and every other batch, then throws,
                    // including batches not yet started, which fail before their first behaviour.
                    cancellationTokenSource.Cancel();
                }
            }
            finally
            {
                // Released even on failure or cancellation; without it the start loop could wait
                // forever for a free slot.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Throws when the flag is set and any message so far is an error; because messages
        /// accumulate, an error left by an earlier behaviour also ends every later step that checks
        /// the same list.
        /// </summary>
        private static void TerminateOnBehaviourError(List<Message> messages,
            bool terminateOnBehaviourError)
        {
            if (!terminateOnBehaviourError)
            {
                return;
            }

            if (!DoesMessagesHaveError(messages))
            {
                return;
            }

            // Not null here, because the check above found at least one error.
            Message message = GetFirstError(messages);

            string errorString = "NeptunePipeline Critical in " + message.Type + ": " + message.Description +
                "\n" + message.StackTrace;

            throw new Exception(errorString);
        }

        private static bool DoesMessagesHaveError(List<Message> messages)
        {
            return messages.Any(message => message.Error);
        }

        private static Message GetFirstError(List<Message> messages)
        {
            return messages.FirstOrDefault(message => message.Error);
        }

        private static List<MethodInfo> GetMethodWithoutPreOrPostBehaviour(
            List<MethodInfo> methods)
        {
            return methods.Where(method =>
                              !HasAttribute(method,
                                  typeof(PreBatchBehaviourAttribute)))
                          .Where(method => !HasAttribute(method,
                              typeof(PostBatchBehaviourAttribute)))
                          .ToList();
        }

        private static bool HasAttribute(MethodInfo method,
            Type methodAttribute)
        {
            List<object> customAttributes = method.GetCustomAttributes(true)
                                                  .ToList();

            // Compares exact runtime types, unlike the IsAssignableFrom match in MethodInfoHelper,
            // so an attribute derived from the one asked for does not count.
            bool hasAttribute = customAttributes.Any(attribute => attribute.GetType() == methodAttribute);
            Logger.Spam($"Pipeline.HasAttribute {method.Name} methodAttribute[{methodAttribute.Name}] hasAttribute[{hasAttribute}]");

            return hasAttribute;
        }

        private static async Task ProcessBehaviourWithAttribute(Type methodAttribute,
            List<Type> requiredMethodAttributes,
            NeptunePipeline pipeline,
            PipeContext pipeContext,
            IContext context)
        {
            // Behaviour order follows pipeline.Behaviours.
            List<IBehaviour> behaviours = GetBehavioursWithMethodAttribute(requiredMethodAttributes,
                pipeline);

            // The try wraps the whole loop, so the first exception skips every remaining behaviour
            // of this phase; unless TerminateOnException is set it is swallowed and the pipeline
            // goes on.
            try
            {
                for (int index = 0; index < behaviours.Count; index++)
                {
                    IBehaviour behaviour = behaviours[index];

                    Type typeOfBehaviour = behaviour.GetType();
                    pipeContext.CurrentBehaviourType = typeOfBehaviour;

                    Logger.Spam($"Pipeline.ProcessBehaviourWithAttribute {methodAttribute.Name} {index} {behaviour.GetType().Name}");
                    // Runs the first method carrying every required attribute, e.g. for [X,
                    // PreBatchBehaviourAttribute] a method marked with both X and
                    // PreBatchBehaviourAttribute.
                    await ExecuteWithAttribute(methodAttribute,
                        requiredMethodAttributes,
                        pipeline,
                        behaviour,
                        pipeContext,
                        context);

                    // Then the first method carrying the required attributes plus
                    // BehaviourDoAttribute, if there is one.
                    await ExecuteWithAttribute(typeof(BehaviourDoAttribute),
                        requiredMethodAttributes,
                        pipeline,
                        behaviour,
                        pipeContext,
                        context);
                }
            }
            catch (Exception exception)
            {
                string errorString = "NeptunePipeline: Error in " + pipeline.GetType().Name + ": " + exception.Message + "\n------------- Stack Trace next error -------------";

                pipeContext.AddMessage(exception.Message,
                    -1);
                Logger.LogError(errorString);
                Logger.LogException(exception);
                if (pipeline.TerminateOnException)
                {
                    Logger.LogException(exception);
                    throw;
                }
            }
        }

        private static async Task ExecuteWithAttribute(Type methodAttribute,
            List<Type> requiredMethodAttributes,
            NeptunePipeline pipeline,
            IBehaviour behaviour,
            PipeContext pipeContext,
            IContext context)
        {
            Logger.Spam($"Pipeline.ExecuteWithAttribute {methodAttribute.Name} {behaviour.GetType().Name}");

            Type typeOfBehaviour = behaviour.GetType();
            List<MethodInfo> methodInfos = MethodInfoHelper.GetMethodWithAttribute(typeOfBehaviour,
                methodAttribute,
                requiredMethodAttributes);
            // A behaviour without a matching method is skipped without a message.
            if (methodInfos.Count <= 0)
            {
                return;
            }

            // Only the first match runs; which one is first comes from the order Type.GetMethods
            // returns.
            MethodInfo methodInfo = methodInfos[0];

            Logger.Spam($"Pipeline.ExecuteWithAttribute.Invoke {behaviour.GetType().Name}.{methodInfo.Name}");
            // Arguments are passed as (context, pipeContext), so behaviour methods must take those
            // two parameters in that order or reflection's Invoke throws.
            await MethodInvoker.InvokeMethodAsync(behaviour,
                methodInfo,
                context,
                pipeContext);
            // Checked after each invoked method against all messages in this PipeContext, not only
            // the ones just added.
            TerminateOnBehaviourError(pipeContext.Messages,
                pipeline.TerminateOnMessageError);
        }

        private static async Task Execute(Type methodAttribute,
            NeptunePipeline pipeline,
            IBehaviour behaviour,
            PipeContext pipeContext,
            IContext context)
        {
            Logger.Spam($"Pipeline.Execute {methodAttribute.Name} {behaviour.GetType().Name}");

            Type typeOfBehaviour = behaviour.GetType();
            // The attribute is required both in the own-attribute match, where derived types
            // count, and in the inherited execution-attribute match.
            List<MethodInfo> methodInfos = MethodInfoHelper.GetMethodWithAttribute(typeOfBehaviour,
                methodAttribute,
                new List<Type>
                {
                    methodAttribute
                });

            // Pre- and post-batch methods are left to their own phases.
            methodInfos = GetMethodWithoutPreOrPostBehaviour(methodInfos);

            if (methodInfos.Count <= 0)
            {
                return;
            }

            MethodInfo methodInfo = methodInfos[0];

            Logger.Spam($"Pipeline.Execute.Invoke {behaviour.GetType().Name}.{methodInfo.Name}");
            await MethodInvoker.InvokeMethodAsync(behaviour,
                methodInfo,
                context,
                pipeContext);
            TerminateOnBehaviourError(pipeContext.Messages,
                pipeline.TerminateOnMessageError);
        }

        private static List<IBehaviour> GetBehavioursWithMethodAttribute(
            List<Type> attributes,
            NeptunePipeline pipeline)
        {
            // Keeps behaviours with at least one public method carrying all given attributes
            // together; attributes spread over different methods do not qualify.
            List<IBehaviour> behaviours = pipeline.Behaviours.Where(b => b.GetType().GetMethods().Any(m => attributes.All(attr =>
                {
                    object[] attrs = m.GetCustomAttributes(attr,
                        inherit: true);
                    return attrs.Any();
                })))
                .ToList();

            Logger.Spam($"Pipeline.GetBehavioursWithMethodAttribute {behaviours.Count} with attributes[{string.Join(",", attributes)}]");

            return behaviours;
        }
    }
}

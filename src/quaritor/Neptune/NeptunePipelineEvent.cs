/*
 * Progress event value raised while a pipeline runs. Create uses the executed behaviour's type as
 * EventId and leaves TypeSubject, BatchIndex and TotalBatches at their defaults. Because this is a
 * struct, Populate sets the fields on its own copy of e and returns it, so callers have to use the
 * returned value. ItemsAs casts each item to T and gives an empty list when Items is null.
 */
namespace quaritor.Neptune
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using quaritor.Tech.Unity;

    public struct NeptunePipelineEvent : IEvent
    {
        public Type TypeSubject { get; set; }
        public object EventId { get; set; }

        public List<object> Items { get; set; }
        public List<T> ItemsAs<T>() => Items?.Cast<T>().ToList() ?? new();


        /// <summary>In case you need to send some message about current state of the pipeline</summary>
        public ProgressType ProgessType;
        public int CurrentProgress;
        public int TotalProgress;
        public int BatchIndex;
        public int TotalBatches;
        public static NeptunePipelineEvent Create<TExecutedBehaviour>(ProgressType type, int currentProgress, int totalProgress, List<object> items = null)
        => Populate(new(), type, typeof(TExecutedBehaviour), currentProgress, totalProgress, items);

        public static NeptunePipelineEvent Populate(NeptunePipelineEvent e, ProgressType type, object eventId, int currentProgress, int totalProgress, List<object> items = null)
        {
            e.ProgessType = type;
            e.EventId = eventId;
            e.CurrentProgress = currentProgress;
            e.TotalProgress = totalProgress;
            e.Items = items;
            return e;
        }
        public object ContextDataOfSomeFormMakeTGenericWhenReadyToImplementInsteadOfListItems;
    }
}

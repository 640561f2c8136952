/*
 * Carries a pipeline's result: the final context, its PropData and every message raised. HasError
 * and ErrorMessages are recomputed from Messages on each access, so they follow later changes to
 * that list. ContextAs is a plain cast and throws InvalidCastException when the context is of
 * another type. Message.ToReportString keeps only the last dotted part of Type, so "Ns.Check"
 * prints as "Check", in padded columns.
 */
namespace quaritor.Neptune.Pipeline
{
    using System.Collections.Generic;
    using System.Linq;

    public class PipelineResponse
    {
        public IContext Context { get; set; }
        public T ContextAs<T>() where T : IContext => (T)Context;
        public PropData PropData { get; set; }

        public bool HasError => ErrorMessages.Count > 0;
        public List<Message> Messages { get; set; } = new List<Message>();
        public List<Message> ErrorMessages => Messages.Where(message => message.Error).ToList();
    }

    [System.Serializable]
    public class Message
    {
        public bool Error { get; set; } = false;
        public string Description { get; set; }
        public int Code { get; set; }
        public string Type { get; set; }
        public string PipelineId { get; set; }
        public string StackTrace { get; set; }

        public string ToReportString()
        {
            string name = Type?.Split('.')?.Last() ?? string.Empty;
            return $"[ID: {PipelineId,-5}] [{name,-15}] [Code: {Code,-4}] {Description}";
        }
    }
}

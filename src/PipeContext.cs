/*
 * Collects the messages raised while a pipeline runs. AddMessage stamps each message with the full
 * name of CurrentBehaviourType and with PipelineId, stores it and logs its report line, so both
 * should be set before behaviours add messages. AddError builds on AddMessage, then marks the
 * message as an error and records the stack trace at the point of the call.
 */
namespace quaritor.Neptune.Pipeline
{
    using System;
    using System.Collections.Generic;

    public class PipeContext
    {
        public string PipelineId { get; set; } = string.Empty;
        public Type CurrentBehaviourType { get; set; }
        /// <summary>Message are valid both for warning and for errors. <br/> Error propogates and is stored in <see cref="PipelineResponse.Messages"/> </summary>
        public List<Message> Messages { get; set; } = new List<Message>();
        public Message AddMessage(string text, int code = 0)
        {
            Message msg = new Message { Description = text, Code = code, Type = CurrentBehaviourType?.FullName ?? string.Empty, PipelineId = PipelineId };
            this.Messages.Add(msg);
            Logger.Info(msg.ToReportString());
            return msg;
        }

        public Message AddError(int code, string description)
        {
            Message e = AddMessage(description, code);
            e.Error = true;
            e.StackTrace = Environment.StackTrace;
            return e;
        }
    }
}

/*
 * Builds a PipelineResponse from the final context, messages and PropData, and defines PropData, a
 * dictionary that stores values under their type's short name.
 */
namespace quaritor.Neptune.Pipeline
{
    public static class ProcessorUtils
    {
        internal static PipelineResponse CreateResponse(IContext context,
            PipeContext pipeContext,
            PropData propData)
        {
            return new PipelineResponse
                   {
                       Context = context
                       ,
                       PropData = propData
                       ,
                       Messages = pipeContext.Messages
                   }
                ;
        }
    }

    public class PropData : System.Collections.Generic.Dictionary<string, object>
    {
        public PropData()
        {
        }

        public PropData(params object[] values)
        {
            for (int index = 0; index < values.Length; index++)
            {
                // Keys by runtime type Name, so of two values with the same type only the last is
                // kept.
                this[values[index]
                        .GetType()
                        .Name] = values[index];
            }
        }

        public void Set<T>(T value) => this[typeof(T).Name] = value;

        /// <summary>
        /// Throws KeyNotFoundException when nothing was stored under T's name.
        /// </summary>
        public T Get<T>() => (T)this[typeof(T).Name];

        public bool TryGet<T>(out T value)
        {
            // Only the key is checked; a value of another type stored under the same name still
            // fails the cast in Get.
            if (ContainsKey(typeof(T)
                .Name))
            {
                value = Get<T>();
                return true;
            }

            value = default(T);
            return false;
        }
    }
}

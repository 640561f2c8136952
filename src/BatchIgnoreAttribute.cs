/*
 * Marker read by BatchFactory: marked properties are neither copied into batches nor cleared
 * before merging.
 */
namespace quaritor.Neptune.Pipeline
{
    using System;

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BatchIgnoreAttribute : Attribute { }
}

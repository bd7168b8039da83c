// Stand-in for the AlveNix CAG agent core: resource counters sampled by the resource monitor.
using System;

namespace AlveNix.Cag.Core.Agent.Monitoring
{
    public enum COUNTER_OPERAND
    {
        GREATER_THAN,
        LESS_THAN
    }

    public interface IResourceCounter : IDisposable
    {
        string InstanceName { get; }
        string CounterName { get; }
        COUNTER_OPERAND CounterOperand { get; }
        float LastSample { get; }
        float NextValue();
    }

    public abstract class ResourceCounter : IResourceCounter
    {
        protected ResourceCounter()
        {
        }

        protected ResourceCounter(string actionData, Func<string, float> action, COUNTER_OPERAND operation)
        {
            ActionData = actionData;
            Action = action;
            CounterOperand = operation;
        }

        public string ActionData { get; private set; }
        public Func<string, float> Action { get; private set; }
        public COUNTER_OPERAND CounterOperand { get; protected set; }
        public int SampleCount { get; protected set; }
        public float LastSample { get; protected set; }
        public abstract string InstanceName { get; }
        public abstract string CounterName { get; }
        public abstract float NextValue();

        public virtual void Dispose()
        {
        }
    }

    public class ConverterCounter : IResourceCounter
    {
        private readonly IResourceCounter _counter;
        private readonly Func<float, float> _converter;

        public ConverterCounter(IResourceCounter counter, Func<float, float> converter)
        {
            _counter = counter;
            _converter = converter;
        }

        public string InstanceName { get { return _counter.InstanceName; } }
        public string CounterName { get { return _counter.CounterName; } }
        public COUNTER_OPERAND CounterOperand { get { return _counter.CounterOperand; } }
        public float LastSample { get; private set; }

        public float NextValue()
        {
            return LastSample = _converter(_counter.NextValue());
        }

        public void Dispose()
        {
            _counter.Dispose();
        }
    }
}

// Plain stand-in for WF3's Activity, CompositeActivity and their runtime (the host): a property
// store, a parent link, and a context that runs an activity's Execute and keeps its status.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Initialized,
        Executing,
        Canceling,
        Closed,
        Compensating,
        Faulting
    }

    // A key into an activity's property store; nothing reads its name or types.
    public sealed class DependencyProperty
    {
        private DependencyProperty()
        {
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty();
        }
    }

    // Marks a property as bound; the stand-in resolves no bindings, so the target is not kept.
    public sealed class ActivityBind
    {
        public ActivityBind(string name, string path)
        {
        }
    }

    public class Activity
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        private readonly Dictionary<DependencyProperty, ActivityBind> bindings = new Dictionary<DependencyProperty, ActivityBind>();

        public string Name { get; set; }

        public CompositeActivity Parent { get; internal set; }

        public ActivityExecutionStatus ExecutionStatus { get; internal set; }

        // Design time lasts until the stand-in's runtime runs the activity.
        protected internal bool DesignMode { get; internal set; } = true;

        public object GetValue(DependencyProperty dependencyProperty)
        {
            object value;
            values.TryGetValue(dependencyProperty, out value);
            return value;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            values[dependencyProperty] = value;
        }

        public ActivityBind GetBinding(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            bindings.TryGetValue(dependencyProperty, out bind);
            return bind;
        }

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            bindings[dependencyProperty] = bind;
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    public class CompositeActivity : Activity
    {
        public CompositeActivity()
        {
            Activities = new ActivityCollection(this);
        }

        public ActivityCollection Activities { get; }
    }

    public sealed class ActivityCollection : Collection<Activity>
    {
        private readonly CompositeActivity owner;

        internal ActivityCollection(CompositeActivity owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Activity item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public sealed class ActivityExecutionContext
    {
        // Runs the activity at once on the calling thread; an exception from Execute escapes.
        public void ExecuteActivity(Activity activity)
        {
            activity.DesignMode = false;
            activity.ExecutionStatus = ActivityExecutionStatus.Executing;
            activity.ExecutionStatus = activity.Execute(this);
        }
    }
}

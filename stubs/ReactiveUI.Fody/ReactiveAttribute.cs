// Stand-in for ReactiveUI.Fody's [Reactive]: the marker only; without its weaver the property does not notify.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}

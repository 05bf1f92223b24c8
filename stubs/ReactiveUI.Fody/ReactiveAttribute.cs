// Stand-in for ReactiveUI.Fody's [Reactive]: the marker that this folder's weaver (ModuleWeaver.cs, run by Fody
// when the plug-in builds) turns into a setter calling RaiseAndSetIfChanged, so the property notifies.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}

// Stand-in for ReactiveUI.Fody's weaver: each [Reactive] auto-property's setter becomes
// RaiseAndSetIfChanged(ref backingField, value, "Name"), so the property notifies.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    public override void Execute()
    {
        var raiseAndSetIfChanged = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
            .Methods.Single(method => method.Name == "RaiseAndSetIfChanged"));

        // This stub rewrites only [Reactive] properties; ReactiveUI.Fody also weaves
        // [ObservableAsProperty] properties, which get nothing here.
        foreach (var property in ModuleDefinition.GetTypes().SelectMany(type => type.Properties)
                     .Where(property => property.CustomAttributes.Any(attribute =>
                         attribute.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
        {
            var backingField = property.DeclaringType.Fields.Single(field => field.Name == $"<{property.Name}>k__BackingField");
            var call = new GenericInstanceMethod(raiseAndSetIfChanged);
            call.GenericArguments.Add(property.DeclaringType);
            call.GenericArguments.Add(property.PropertyType);

            var setter = property.SetMethod.Body;
            setter.Instructions.Clear();
            var il = setter.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, backingField);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }
    }

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }
}

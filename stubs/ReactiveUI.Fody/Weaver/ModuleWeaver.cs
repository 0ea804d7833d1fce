/*
 * Replacement for the weaver of ReactiveUI.Fody (not served), run by Fody on the plug-in at build.
 * Each auto-property marked [Reactive] on a ReactiveObject gets a setter that raises ReactiveUI's
 * property changing/changed notifications when the value changes:
 *     set => this.RaiseAndSetIfChanged(ref <backing field>, value, "Name");
 */
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    /// <summary>
    /// Only [Reactive] setters are rewritten here; the weaver of ReactiveUI.Fody also turns
    /// properties marked [ObservableAsProperty] into getters backed by an
    /// ObservableAsPropertyHelper, which this stub leaves untouched.
    /// </summary>
    public override void Execute()
    {
        var raiseAndSetIfChanged = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions").Methods
            .Single(method => method.Name == "RaiseAndSetIfChanged" && method.Parameters.Count == 4));

        foreach (var type in ModuleDefinition.GetTypes().Where(IsReactiveObject))
        {
            foreach (var property in type.Properties.Where(item => item.CustomAttributes.Any(attribute => attribute.AttributeType.FullName == "ReactiveUI.Fody.Helpers.ReactiveAttribute")))
            {
                var field = type.Fields.SingleOrDefault(item => item.Name == $"<{property.Name}>k__BackingField");
                if (field == null || property.SetMethod == null)
                {
                    WriteError($"[Reactive] {type.FullName}.{property.Name} must be an auto-property with a setter.");
                    continue;
                }

                var call = new GenericInstanceMethod(raiseAndSetIfChanged);
                call.GenericArguments.Add(type);
                call.GenericArguments.Add(property.PropertyType);

                var body = property.SetMethod.Body;
                body.Instructions.Clear();
                var il = body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, field);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Ldstr, property.Name);
                il.Emit(OpCodes.Call, call);
                il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
            }
        }
    }

    private static bool IsReactiveObject(TypeDefinition type)
    {
        for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
        {
            if (baseType.FullName == "ReactiveUI.ReactiveObject")
            {
                return true;
            }
        }

        return false;
    }
}

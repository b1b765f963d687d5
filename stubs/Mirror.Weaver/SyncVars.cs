// Weaving step of the Mirror stand-in (see README): the [SyncVar(hook = ...)] rule; generates __SetSyncVar_<field> setters and turns every stfld to a hooked field (outside instance constructors) into a call to its setter.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    internal sealed partial class ModuleWeaver
    {
        private const string SetterPrefix = "__SetSyncVar_";

        private Dictionary<FieldDefinition, MethodDefinition> CreateSyncVarSetters(List<TypeDefinition> types)
        {
            var setters = new Dictionary<FieldDefinition, MethodDefinition>();
            foreach (TypeDefinition type in types)
            {
                if (!type.HasFields) continue;
                foreach (FieldDefinition field in type.Fields.ToList())
                {
                    CustomAttribute syncVar = FindAttribute(field, SyncVarAttribute);
                    if (syncVar == null) continue;
                    string hookName = NamedArgument<string>(syncVar, "hook", null);
                    // Only SyncVars that name a hook get a setter here. Mirror's own weaver turns
                    // every [SyncVar] into a synchronized property with dirty bits and
                    // serialization code, and this stub generates none of that.
                    if (string.IsNullOrEmpty(hookName)) continue; // SyncVars without a hook are left alone
                    if (!EnsureMirror(syncVar, field)) continue;

                    if (field.IsStatic)
                    {
                        diagnostics.Error("MWV020", field, "a [SyncVar] must be an instance field.");
                        continue;
                    }
                    if (field.IsInitOnly)
                    {
                        diagnostics.Error("MWV021", field, "a [SyncVar] cannot be readonly.");
                        continue;
                    }
                    if (type.HasGenericParameters)
                    {
                        diagnostics.Error("MWV022", field, "[SyncVar] hooks in generic classes are not supported by the stand-in weaver.");
                        continue;
                    }
                    string setterName = SetterPrefix + field.Name;
                    if (type.Methods.Any(m => m.Name == setterName))
                    {
                        diagnostics.Error("MWV023", field, "the class already has a method named " + setterName + ".");
                        continue;
                    }
                    MethodReference hook = FindHook(type, field, hookName);
                    if (hook == null) continue;

                    MethodDefinition setter = BuildSetter(type, field, setterName, hook);
                    type.Methods.Add(setter);
                    setters.Add(field, setter);
                    syncVars++;
                }
            }
            return setters;
        }

        // The hook: an instance method `void Hook(T oldValue, T newValue)` of the field's class (or, failing that, of a base class).
        private MethodReference FindHook(TypeDefinition type, FieldDefinition field, string hookName)
        {
            string valueType = field.FieldType.FullName;
            TypeReference current = type;
            bool sawName = false;
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                TypeDefinition definition;
                try { definition = current.Resolve(); }
                catch (AssemblyResolutionException) { definition = null; }
                if (definition == null) break;

                foreach (MethodDefinition method in definition.Methods)
                {
                    if (method.Name != hookName) continue;
                    sawName = true;
                    if (method.IsStatic || method.HasGenericParameters || method.Parameters.Count != 2) continue;
                    if (method.Parameters[0].ParameterType.FullName != valueType || method.Parameters[1].ParameterType.FullName != valueType) continue;

                    if (definition == type) return method;
                    if (current is GenericInstanceType || method.IsPrivate)
                    {
                        diagnostics.Error("MWV024", field, "hook " + hookName + " is found only in base class " + current.FullName + ", where the generated setter cannot call it.");
                        return null;
                    }
                    return module.ImportReference(method);
                }
                current = definition.BaseType;
            }

            if (sawName)
                diagnostics.Error("MWV025", field, "hook " + hookName + " must be an instance method `void " + hookName + "(" + field.FieldType.Name + " oldValue, " + field.FieldType.Name + " newValue)`.");
            else
                diagnostics.Error("MWV026", field, "hook method " + hookName + " not found in " + type.FullName + ".");
            return null;
        }

        //   T old = this.field;
        //   this.field = value;
        //   if (NetworkServer.active && WeaverHooks.SyncVarChanged<T>(old, value)) this.Hook(old, value);
        private MethodDefinition BuildSetter(TypeDefinition type, FieldDefinition field, string setterName, MethodReference hook)
        {
            // The generated setter only stores the value and may call the hook. Unlike the setter
            // Mirror generates, it sets no dirty bit, so a change is never marked for sending to
            // clients.
            var setter = new MethodDefinition(setterName, MethodAttributes.Assembly | MethodAttributes.HideBySig, module.TypeSystem.Void);
            var value = new ParameterDefinition("value", ParameterAttributes.None, field.FieldType);
            setter.Parameters.Add(value);

            MethodBody body = setter.Body;
            var old = new VariableDefinition(field.FieldType);
            body.Variables.Add(old);
            body.InitLocals = true;

            ILProcessor il = body.GetILProcessor();
            Instruction end = Instruction.Create(OpCodes.Ret);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Stloc, old);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg, value);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Call, serverActiveGetter);
            il.Emit(OpCodes.Brfalse, end);
            il.Emit(OpCodes.Ldloc, old);
            il.Emit(OpCodes.Ldarg, value);
            il.Emit(OpCodes.Call, SyncVarChangedOf(field.FieldType));
            il.Emit(OpCodes.Brfalse, end);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldloc, old);
            il.Emit(OpCodes.Ldarg, value);
            MethodDefinition hookDefinition = hook as MethodDefinition ?? hook.Resolve();
            il.Emit(hookDefinition != null && hookDefinition.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, hook);
            if (hook.ReturnType.MetadataType != MetadataType.Void) il.Emit(OpCodes.Pop);
            il.Append(end);
            body.OptimizeMacros();
            return setter;
        }

        // Every stfld to a hooked field, in every method of every type except instance constructors and the setters themselves,
        // becomes `call instance void DeclaringType::__SetSyncVar_<field>(T)`: the stack shape (instance, value) is the same.
        private void RedirectSyncVarWrites(List<TypeDefinition> types, Dictionary<FieldDefinition, MethodDefinition> setters)
        {
            var generated = new HashSet<MethodDefinition>(setters.Values);
            foreach (TypeDefinition type in types)
            {
                foreach (MethodDefinition method in type.Methods)
                {
                    if (!method.HasBody || generated.Contains(method)) continue;
                    if (method.IsConstructor && !method.IsStatic) continue;
                    if (!method.Body.Instructions.Any(i => IsHookedWrite(i, setters))) continue;

                    MethodBody body = method.Body;
                    body.SimplifyMacros();
                    foreach (Instruction instruction in body.Instructions)
                    {
                        if (!IsHookedWrite(instruction, setters)) continue;
                        if (instruction.Previous != null && instruction.Previous.OpCode.OpCodeType == OpCodeType.Prefix)
                        {
                            diagnostics.Error("MWV027", method, "a prefixed (" + instruction.Previous.OpCode.Name + ") write to SyncVar " + ((FieldReference)instruction.Operand).Name + " cannot be redirected to its setter.");
                            continue;
                        }
                        instruction.OpCode = OpCodes.Call;
                        instruction.Operand = setters[(FieldDefinition)instruction.Operand];
                        syncVarWrites++;
                    }
                    body.OptimizeMacros();
                }
            }
        }

        private static bool IsHookedWrite(Instruction instruction, Dictionary<FieldDefinition, MethodDefinition> setters)
        {
            return instruction.OpCode.Code == Code.Stfld && instruction.Operand is FieldDefinition field && setters.ContainsKey(field);
        }
    }
}

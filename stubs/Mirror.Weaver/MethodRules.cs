// Weaving step of the Mirror stand-in (see README): the method rules; prologues for [Command] sender filling, [Server]/[ServerCallback] guards, [TargetRpc] and [ClientRpc] guards.
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Mirror.Weaver
{
    internal sealed partial class ModuleWeaver
    {
        // Returns true when a prologue was inserted into the method.
        private bool WeaveMethod(MethodDefinition method)
        {
            // Unlike Mirror's weaver, which replaces a [Command] call with a message sent to the
            // server and runs the body only there, this prologue leaves the body running locally
            // on whichever peer calls it. Before the body, it fills each null
            // NetworkConnectionToClient parameter with WeaverHooks.CommandSender(this).
            CustomAttribute command = FindAttribute(method, CommandAttribute);
            CustomAttribute serverOnly = FindAttribute(method, ServerAttribute);
            CustomAttribute server = serverOnly ?? FindAttribute(method, ServerCallbackAttribute);
            CustomAttribute targetRpc = FindAttribute(method, TargetRpcAttribute);
            CustomAttribute clientRpc = FindAttribute(method, ClientRpcAttribute);
            CustomAttribute any = command ?? server ?? targetRpc ?? clientRpc;
            if (any == null) return false;
            if (!method.HasBody) return false; // abstract or extern: there is no code to guard
            if (!EnsureMirror(any, method)) return false;

            var prologue = new List<Instruction>();
            var state = new PrologueState(method);

            // Rule 1: if (sender == null) sender = WeaverHooks.CommandSender(this);
            if (command != null)
            {
                if (method.IsStatic)
                {
                    diagnostics.Error("MWV010", method, "a [Command] must be an instance method of a NetworkBehaviour.");
                    return false;
                }
                foreach (ParameterDefinition parameter in method.Parameters)
                {
                    // A parameter passed as a non-null connection keeps its value. Mirror itself
                    // fills the sender parameter only on the server, from the connection the
                    // command arrived on.
                    if (parameter.ParameterType.FullName != NetworkConnectionToClient) continue;
                    Instruction next = Instruction.Create(OpCodes.Nop);
                    prologue.Add(Instruction.Create(OpCodes.Ldarg, parameter));
                    prologue.Add(Instruction.Create(OpCodes.Brtrue, next));
                    prologue.Add(Instruction.Create(OpCodes.Ldarg_0));
                    prologue.Add(Instruction.Create(OpCodes.Call, commandSender));
                    prologue.Add(Instruction.Create(OpCodes.Starg, parameter));
                    prologue.Add(next);
                }
                commands++;
            }

            // Rule 3: if (!NetworkServer.active) { WeaverHooks.ServerInactive(name); return default; }  (the warning for [Server] only)
            if (server != null)
            {
                prologue.Add(Instruction.Create(OpCodes.Call, serverActiveGetter));
                EmitReturnUnlessTrue(state, prologue, serverOnly != null ? method.FullName : null);
                servers++;
            }

            // Rule 4: if (!WeaverHooks.TargetRpcRuns(this, target)) return;  (target: a leading NetworkConnection parameter, else null)
            if (targetRpc != null)
            {
                if (method.IsStatic)
                {
                    diagnostics.Error("MWV011", method, "a [TargetRpc] must be an instance method of a NetworkBehaviour.");
                    return false;
                }
                // Mirror's weaver turns a [TargetRpc] call into a message sent to the target
                // connection. Here the call is never sent, and WeaverHooks.TargetRpcRuns only
                // decides whether the local body runs.
                prologue.Add(Instruction.Create(OpCodes.Ldarg_0));
                if (method.Parameters.Count > 0 && IsNetworkConnection(method.Parameters[0].ParameterType))
                    prologue.Add(Instruction.Create(OpCodes.Ldarg, method.Parameters[0]));
                else
                    prologue.Add(Instruction.Create(OpCodes.Ldnull));
                prologue.Add(Instruction.Create(OpCodes.Call, targetRpcRuns));
                EmitReturnUnlessTrue(state, prologue);
                targetRpcs++;
            }

            // Rule 5: if (!WeaverHooks.ClientRpcRuns(this, includeOwner)) return;
            if (clientRpc != null)
            {
                if (method.IsStatic)
                {
                    diagnostics.Error("MWV012", method, "a [ClientRpc] must be an instance method of a NetworkBehaviour.");
                    return false;
                }
                bool includeOwner = NamedArgument(clientRpc, "includeOwner", true);
                // As with [TargetRpc], nothing is sent to observing clients as Mirror does.
                // WeaverHooks.ClientRpcRuns gets this and the includeOwner flag, and its bool
                // decides whether the local body runs.
                prologue.Add(Instruction.Create(OpCodes.Ldarg_0));
                prologue.Add(Instruction.Create(includeOwner ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
                prologue.Add(Instruction.Create(OpCodes.Call, clientRpcRuns));
                EmitReturnUnlessTrue(state, prologue);
                clientRpcs++;
            }

            if (prologue.Count == 0) return false;
            if (state.Failed) return false;

            MethodBody body = method.Body;
            body.SimplifyMacros();
            if (state.DefaultLocal != null)
            {
                body.Variables.Add(state.DefaultLocal);
                body.InitLocals = true;
            }
            // Inserting before the old first instruction leaves every branch to it, every exception handler
            // starting at it and every sequence point on it where they were: the prologue runs before all of them.
            Instruction first = body.Instructions[0];
            ILProcessor il = body.GetILProcessor();
            foreach (Instruction instruction in prologue) il.InsertBefore(first, instruction);
            body.OptimizeMacros();
            return true;
        }

        private sealed class PrologueState
        {
            public PrologueState(MethodDefinition method) { Method = method; }
            public MethodDefinition Method { get; }
            public VariableDefinition DefaultLocal { get; set; }
            public bool Failed { get; set; }
        }

        // Stack holds a bool: when it is true go on with the original body, otherwise (after the warning, if any) return default(TReturn).
        private void EmitReturnUnlessTrue(PrologueState state, List<Instruction> prologue, string serverWarning = null)
        {
            Instruction proceed = Instruction.Create(OpCodes.Nop);
            prologue.Add(Instruction.Create(OpCodes.Brtrue, proceed));
            if (serverWarning != null)
            {
                prologue.Add(Instruction.Create(OpCodes.Ldstr, serverWarning));
                prologue.Add(Instruction.Create(OpCodes.Call, serverInactive));
            }
            EmitDefaultReturnValue(state, prologue);
            prologue.Add(Instruction.Create(OpCodes.Ret));
            prologue.Add(proceed);
        }

        private void EmitDefaultReturnValue(PrologueState state, List<Instruction> prologue)
        {
            MethodDefinition method = state.Method;
            TypeReference returnType = method.ReturnType;
            while (returnType is IModifierType modified) returnType = modified.ElementType;

            if (returnType.MetadataType == MetadataType.Void) return;
            if (returnType.IsByReference)
            {
                diagnostics.Error("MWV013", method, "cannot return a default value from a method that returns by reference.");
                state.Failed = true;
                return;
            }
            if (returnType.IsPointer || returnType.IsFunctionPointer)
            {
                prologue.Add(Instruction.Create(OpCodes.Ldc_I4_0));
                prologue.Add(Instruction.Create(OpCodes.Conv_U));
                return;
            }
            if (!returnType.IsValueType && !returnType.IsGenericParameter)
            {
                prologue.Add(Instruction.Create(OpCodes.Ldnull));
                return;
            }
            // A value type (or a type parameter): a zero-initialised local.
            if (state.DefaultLocal == null) state.DefaultLocal = new VariableDefinition(returnType);
            prologue.Add(Instruction.Create(OpCodes.Ldloca, state.DefaultLocal));
            prologue.Add(Instruction.Create(OpCodes.Initobj, returnType));
            prologue.Add(Instruction.Create(OpCodes.Ldloc, state.DefaultLocal));
        }
    }
}

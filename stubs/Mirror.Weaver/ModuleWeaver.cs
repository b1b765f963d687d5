// Weaving step of the Mirror stand-in (see README): the module-level driver; finds Mirror's attributes, imports the runtime hooks, applies the rules and adds the "already woven" marker type.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mirror.Weaver
{
    internal sealed partial class ModuleWeaver
    {
        // An internal type no C# source can declare; its presence means "this module is woven".
        public const string MarkerNamespace = "";
        public const string MarkerName = "<MirrorStandIn>__Woven";

        private const string CommandAttribute = "Mirror.CommandAttribute";
        private const string ClientRpcAttribute = "Mirror.ClientRpcAttribute";
        private const string TargetRpcAttribute = "Mirror.TargetRpcAttribute";
        private const string SyncVarAttribute = "Mirror.SyncVarAttribute";
        private const string ServerAttribute = "Mirror.ServerAttribute";
        private const string ServerCallbackAttribute = "Mirror.ServerCallbackAttribute";
        private const string NetworkConnection = "Mirror.NetworkConnection";
        private const string NetworkConnectionToClient = "Mirror.NetworkConnectionToClient";
        private const string NetworkBehaviour = "Mirror.NetworkBehaviour";

        private readonly ModuleDefinition module;
        private readonly Diagnostics diagnostics;

        // The Mirror module (found through the attribute types) and the hooks, imported on first use.
        private ModuleDefinition mirrorModule;
        private MethodReference serverActiveGetter;
        private MethodReference commandSender;
        private MethodReference targetRpcRuns;
        private MethodReference clientRpcRuns;
        private MethodReference serverInactive;
        private MethodDefinition syncVarChangedDefinition;

        private int commands, servers, targetRpcs, clientRpcs, syncVars, syncVarWrites;

        public ModuleWeaver(ModuleDefinition module, Diagnostics diagnostics)
        {
            this.module = module;
            this.diagnostics = diagnostics;
        }

        public string Summary =>
            commands + " command(s), " + servers + " server guard(s), " + targetRpcs + " target rpc(s), " + clientRpcs + " client rpc(s), " +
            syncVars + " hooked syncvar(s) with " + syncVarWrites + " write(s) redirected";

        public static bool IsWoven(ModuleDefinition module)
        {
            return module.GetType(MarkerNamespace, MarkerName) != null;
        }

        // Returns true when the module was changed (and so must be written back).
        public bool Weave()
        {
            List<TypeDefinition> types = module.GetTypes().ToList();
            bool changed = false;

            // Rule 2 first: the setters must exist before writes are redirected, and the setter bodies are never rewritten.
            Dictionary<FieldDefinition, MethodDefinition> setters = CreateSyncVarSetters(types);
            if (setters.Count > 0)
            {
                changed = true;
                RedirectSyncVarWrites(types, setters);
            }

            // Each method is given at most a guard prologue. No network message types, readers or
            // writers, or separate user-code methods are generated, as Mirror's weaver does.
            foreach (TypeDefinition type in types)
            {
                foreach (MethodDefinition method in type.Methods.ToList())
                {
                    if (WeaveMethod(method)) changed = true;
                }
            }

            if (changed && diagnostics.ErrorCount == 0) AddMarker();
            return changed && diagnostics.ErrorCount == 0;
        }

        private void AddMarker()
        {
            var marker = new TypeDefinition(MarkerNamespace, MarkerName,
                TypeAttributes.NotPublic | TypeAttributes.Class | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit,
                module.TypeSystem.Object);
            module.Types.Add(marker);
        }

        // ---------------------------------------------------------------- attributes

        private static CustomAttribute FindAttribute(ICustomAttributeProvider provider, string fullName)
        {
            if (!provider.HasCustomAttributes) return null;
            foreach (CustomAttribute attribute in provider.CustomAttributes)
                if (attribute.AttributeType.FullName == fullName) return attribute;
            return null;
        }

        // Mirror's named arguments are public fields; properties are accepted as well.
        private static T NamedArgument<T>(CustomAttribute attribute, string name, T fallback)
        {
            foreach (CustomAttributeNamedArgument argument in attribute.Fields)
                if (argument.Name == name && argument.Argument.Value is T value) return value;
            foreach (CustomAttributeNamedArgument argument in attribute.Properties)
                if (argument.Name == name && argument.Argument.Value is T value) return value;
            return fallback;
        }

        // ---------------------------------------------------------------- runtime hooks

        // The Mirror module is the one that defines the attribute found in the woven code.
        private bool EnsureMirror(CustomAttribute attribute, IMemberDefinition where)
        {
            if (mirrorModule != null) return true;
            TypeDefinition attributeType;
            try
            {
                attributeType = attribute.AttributeType.Resolve();
            }
            catch (AssemblyResolutionException e)
            {
                diagnostics.Error("MWV002", where, "cannot resolve the Mirror assembly " + e.AssemblyReference.FullName + "; pass its directory with --ref-dir.");
                return false;
            }
            if (attributeType == null)
            {
                diagnostics.Error("MWV002", where, "cannot resolve " + attribute.AttributeType.FullName + "; pass the Mirror assembly's directory with --ref-dir.");
                return false;
            }
            ModuleDefinition mirror = attributeType.Module;

            TypeDefinition hooks = mirror.GetType("Mirror.WeaverHooks");
            TypeDefinition server = mirror.GetType("Mirror.NetworkServer");
            if (hooks == null || server == null)
            {
                diagnostics.Error("MWV003", where, mirror.Assembly.Name.Name + " has no Mirror.WeaverHooks or Mirror.NetworkServer; it is not the Mirror stand-in.");
                return false;
            }

            MethodDefinition active = server.Methods.FirstOrDefault(m => m.Name == "get_active" && m.IsStatic && m.Parameters.Count == 0 && m.ReturnType.MetadataType == MetadataType.Boolean);
            MethodDefinition sender = FindStatic(hooks, "CommandSender", NetworkBehaviour);
            MethodDefinition targetRuns = FindStatic(hooks, "TargetRpcRuns", NetworkBehaviour, NetworkConnection);
            MethodDefinition clientRuns = FindStatic(hooks, "ClientRpcRuns", NetworkBehaviour, "System.Boolean");
            MethodDefinition inactive = FindStatic(hooks, "ServerInactive", "System.String");
            // SyncVarChanged<T> must be static and generic in exactly one method type parameter.
            // It takes two parameters, both of that type parameter, and returns bool.
            MethodDefinition changed = hooks.Methods.FirstOrDefault(m => m.Name == "SyncVarChanged" && m.IsStatic && m.GenericParameters.Count == 1 && m.Parameters.Count == 2
                && IsMethodTypeParameter(m.Parameters[0].ParameterType) && IsMethodTypeParameter(m.Parameters[1].ParameterType)
                && m.ReturnType.MetadataType == MetadataType.Boolean);

            var missing = new List<string>();
            if (active == null) missing.Add("NetworkServer.active");
            if (sender == null) missing.Add("WeaverHooks.CommandSender(NetworkBehaviour)");
            if (targetRuns == null) missing.Add("WeaverHooks.TargetRpcRuns(NetworkBehaviour, NetworkConnection)");
            if (clientRuns == null) missing.Add("WeaverHooks.ClientRpcRuns(NetworkBehaviour, bool)");
            if (inactive == null) missing.Add("WeaverHooks.ServerInactive(string)");
            if (changed == null) missing.Add("WeaverHooks.SyncVarChanged<T>(T, T)");
            if (missing.Count > 0)
            {
                diagnostics.Error("MWV003", where, mirror.Assembly.Name.Name + " lacks " + string.Join(", ", missing) + ".");
                return false;
            }

            serverActiveGetter = module.ImportReference(active);
            commandSender = module.ImportReference(sender);
            targetRpcRuns = module.ImportReference(targetRuns);
            clientRpcRuns = module.ImportReference(clientRuns);
            serverInactive = module.ImportReference(inactive);
            syncVarChangedDefinition = changed;
            mirrorModule = mirror;
            return true;
        }

        private static bool IsMethodTypeParameter(TypeReference type)
        {
            return type is GenericParameter parameter && parameter.Type == GenericParameterType.Method && parameter.Position == 0;
        }

        private static MethodDefinition FindStatic(TypeDefinition type, string name, params string[] parameterTypes)
        {
            return type.Methods.FirstOrDefault(m => m.Name == name && m.IsStatic && m.Parameters.Count == parameterTypes.Length
                && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(parameterTypes));
        }

        // WeaverHooks.SyncVarChanged<T>, closed over the field's type and imported into the woven module.
        private MethodReference SyncVarChangedOf(TypeReference type)
        {
            var generic = new GenericInstanceMethod(module.ImportReference(syncVarChangedDefinition));
            generic.GenericArguments.Add(module.ImportReference(type));
            return generic;
        }

        // True when the type is Mirror.NetworkConnection or derives from it.
        private static bool IsNetworkConnection(TypeReference type)
        {
            for (int depth = 0; type != null && depth < 64; depth++)
            {
                if (type.FullName == NetworkConnection) return true;
                if (type.IsByReference || type.IsPointer || type.IsArray || type.IsGenericParameter) return false;
                TypeDefinition definition;
                try { definition = type.Resolve(); }
                catch (AssemblyResolutionException) { return false; }
                type = definition?.BaseType;
            }
            return false;
        }
    }
}

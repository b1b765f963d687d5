// Weaving step of the Mirror stand-in (see README): collects the weaver's errors and warnings and prints them in MSBuild's canonical form (file(line,col): error MWVnnn: text).
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mirror.Weaver
{
    internal sealed class Diagnostics
    {
        private readonly string assemblyPath;
        private readonly List<string> lines = new List<string>();

        public Diagnostics(string assemblyPath)
        {
            this.assemblyPath = assemblyPath;
        }

        public int ErrorCount { get; private set; }

        public void Error(string code, IMemberDefinition where, string message)
        {
            ErrorCount++;
            lines.Add(Origin(where) + ": error " + code + ": " + Describe(where) + message);
        }

        public void Warning(string code, IMemberDefinition where, string message)
        {
            lines.Add(Origin(where) + ": warning " + code + ": " + Describe(where) + message);
        }

        public void Flush()
        {
            foreach (string line in lines) Console.Error.WriteLine(line);
            lines.Clear();
        }

        private static string Describe(IMemberDefinition where)
        {
            return where == null ? string.Empty : where.FullName + ": ";
        }

        // The source position of the member when the PDB knows one, otherwise the assembly itself.
        private string Origin(IMemberDefinition where)
        {
            SequencePoint point = FirstSequencePoint(where as MethodDefinition);
            if (point == null)
            {
                TypeDefinition type = where as TypeDefinition ?? where?.DeclaringType;
                if (type != null)
                {
                    foreach (MethodDefinition method in type.Methods)
                    {
                        point = FirstSequencePoint(method);
                        if (point != null) break;
                    }
                }
            }
            if (point != null && !string.IsNullOrEmpty(point.Document?.Url))
                return point.Document.Url + "(" + point.StartLine + "," + point.StartColumn + ")";
            return assemblyPath;
        }

        private static SequencePoint FirstSequencePoint(MethodDefinition method)
        {
            if (method == null || !method.HasBody || method.DebugInformation == null || !method.DebugInformation.HasSequencePoints)
                return null;
            foreach (SequencePoint point in method.DebugInformation.SequencePoints)
                if (!point.IsHidden) return point;
            return null;
        }
    }
}

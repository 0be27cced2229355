// Stands in for FishNet's code generation, for what the game's RPCs need from it here, where a
// call runs the RPC's body in this process:
// - every [ServerRpc] method whose last parameter is a NetworkConnection gets, at its start,
//     if (caller == null) caller = FishNet.Object.Delegating.RpcCaller.Of(this);
//   so a handler sees which client called it (FishNet's generated code passes the sender);
// - every [ServerRpc] then goes on with
//     if (FishNet.Object.Delegating.RpcCaller.HeldBack(this, "Name", new object[] { arguments })) return;
//   so one sent during the OnGUI pass runs after it (FishNet's server reads it on its next tick);
// - every [TargetRpc] starts with
//     if (!FishNet.Object.Delegating.RpcCaller.Reaches(this, connection, "Name", new object[] { arguments })) return;
//   so it runs only when its target is this process's client (FishNet sends it to that client);
// - every [ObserversRpc(ExcludeOwner = true)] starts with
//     if (FishNet.Object.Delegating.RpcCaller.OwnerIsLocal(this)) return;
//   so the owner's client, when it is this process's, does not run it.
// The rewritten assembly is marked [assembly: FishNet.CodeGenerating.CodeGenerated] and a marked
// one is left alone. Usage: FishNet.CodeGen <assembly.dll> [reference folder...] (its .pdb beside
// it is rewritten too; the folders are where its references are found).
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace FishNet.CodeGen
{
    public static class Program
    {
        const string FishNetAssembly = "FishNet";
        const string ServerRpc = "FishNet.Object.ServerRpcAttribute";
        const string TargetRpc = "FishNet.Object.TargetRpcAttribute";
        const string ObserversRpc = "FishNet.Object.ObserversRpcAttribute";
        const string Connection = "FishNet.Connection.NetworkConnection";
        const string Marker = "FishNet.CodeGenerating.CodeGeneratedAttribute";

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: FishNet.CodeGen <assembly.dll> [reference folder...]");
                return 2;
            }
            try
            {
                int filled = Rewrite(args[0], args.Skip(1));
                if (filled >= 0) Console.WriteLine($"FishNet.CodeGen: {Path.GetFileName(args[0])}: {filled} RPC(s) rewritten.");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{args[0]}: error FNCG1: {e.Message}");
                return 1;
            }
        }

        /// <summary>Rewrites the assembly in place; the number of methods rewritten, or -1 when there was nothing to do.</summary>
        static int Rewrite(string path, System.Collections.Generic.IEnumerable<string> referenceFolders)
        {
            string pdb = Path.ChangeExtension(path, ".pdb");
            bool symbols = File.Exists(pdb);
            using var resolver = new DefaultAssemblyResolver();
            foreach (string folder in referenceFolders) resolver.AddSearchDirectory(folder);
            var parameters = new ReaderParameters { ReadingMode = ReadingMode.Immediate, ReadSymbols = symbols, AssemblyResolver = resolver };
            if (symbols) parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
            using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), parameters);

            AssemblyNameReference fishNet = module.AssemblyReferences.FirstOrDefault(r => r.Name == FishNetAssembly);
            if (fishNet == null || module.Assembly.CustomAttributes.Any(a => a.AttributeType.FullName == Marker)) return -1;

            var rpcCaller = new TypeReference("FishNet.Object.Delegating", "RpcCaller", module, fishNet);
            var connection = new TypeReference("FishNet.Connection", "NetworkConnection", module, fishNet);
            int filled = 0;
            foreach (MethodDefinition method in module.GetTypes().SelectMany(t => t.Methods))
            {
                if (!method.HasBody || method.IsStatic) continue;
                ILProcessor il = method.Body.GetILProcessor();
                Instruction first = method.Body.Instructions[0];
                if (method.CustomAttributes.Any(a => a.AttributeType.FullName == TargetRpc) && method.HasParameters
                    && method.Parameters[0].ParameterType.FullName == Connection && method.ReturnType.FullName == "System.Void")
                {
                    var reaches = new MethodReference("Reaches", module.TypeSystem.Boolean, rpcCaller) { HasThis = false };
                    reaches.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
                    reaches.Parameters.Add(new ParameterDefinition(connection));
                    reaches.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
                    reaches.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg, method.Parameters[0]));
                    NameAndArguments(il, first, method, module);
                    il.InsertBefore(first, il.Create(OpCodes.Call, reaches));
                    il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
                    il.InsertBefore(first, il.Create(OpCodes.Ret));
                    filled++;
                    continue;
                }
                if (method.CustomAttributes.Any(a => a.AttributeType.FullName == ObserversRpc
                        && a.Properties.Any(p => p.Name == "ExcludeOwner" && p.Argument.Value is true)) && method.ReturnType.FullName == "System.Void")
                {
                    var ownerIsLocal = new MethodReference("OwnerIsLocal", module.TypeSystem.Boolean, rpcCaller) { HasThis = false };
                    ownerIsLocal.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                    il.InsertBefore(first, il.Create(OpCodes.Call, ownerIsLocal));
                    il.InsertBefore(first, il.Create(OpCodes.Brfalse, first));
                    il.InsertBefore(first, il.Create(OpCodes.Ret));
                    filled++;
                    continue;
                }
                if (!method.CustomAttributes.Any(a => a.AttributeType.FullName == ServerRpc) || method.ReturnType.FullName != "System.Void") continue;
                ParameterDefinition caller = method.HasParameters ? method.Parameters[method.Parameters.Count - 1] : null;
                if (caller != null && caller.ParameterType.FullName == Connection)
                {
                    var of = new MethodReference("Of", caller.ParameterType, rpcCaller) { HasThis = false };
                    of.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
                    Instruction filledIn = il.Create(OpCodes.Nop);
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg, caller));
                    il.InsertBefore(first, il.Create(OpCodes.Brtrue, filledIn));
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                    il.InsertBefore(first, il.Create(OpCodes.Call, of));
                    il.InsertBefore(first, il.Create(OpCodes.Starg, caller));
                    il.InsertBefore(first, filledIn);
                }
                var heldBack = new MethodReference("HeldBack", module.TypeSystem.Boolean, rpcCaller) { HasThis = false };
                heldBack.Parameters.Add(new ParameterDefinition(module.TypeSystem.Object));
                heldBack.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
                heldBack.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
                il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                NameAndArguments(il, first, method, module);
                il.InsertBefore(first, il.Create(OpCodes.Call, heldBack));
                il.InsertBefore(first, il.Create(OpCodes.Brfalse, first));
                il.InsertBefore(first, il.Create(OpCodes.Ret));
                filled++;
            }

            var marker = new MethodReference(".ctor", module.TypeSystem.Void,
                new TypeReference("FishNet.CodeGenerating", "CodeGeneratedAttribute", module, fishNet)) { HasThis = true };
            module.Assembly.CustomAttributes.Add(new CustomAttribute(marker));
            module.Write(path, new WriterParameters { WriteSymbols = symbols });
            return filled;
        }

        /// <summary>Pushes the method's name and a new object[] of its arguments, before <paramref name="first"/>.</summary>
        static void NameAndArguments(ILProcessor il, Instruction first, MethodDefinition method, ModuleDefinition module)
        {
            il.InsertBefore(first, il.Create(OpCodes.Ldstr, method.Name));
            il.InsertBefore(first, il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
            il.InsertBefore(first, il.Create(OpCodes.Newarr, module.TypeSystem.Object));
            foreach (ParameterDefinition parameter in method.Parameters)
            {
                il.InsertBefore(first, il.Create(OpCodes.Dup));
                il.InsertBefore(first, il.Create(OpCodes.Ldc_I4, parameter.Index));
                il.InsertBefore(first, il.Create(OpCodes.Ldarg, parameter));
                if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsPrimitive)
                    il.InsertBefore(first, il.Create(OpCodes.Box, parameter.ParameterType));
                il.InsertBefore(first, il.Create(OpCodes.Stelem_Ref));
            }
        }
    }
}

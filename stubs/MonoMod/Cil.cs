// Replacement for MonoMod.Cil (ILContext, ILCursor and the pattern helpers) on top of Harmony: the cursor reads a
// method's instructions in Mono.Cecil's form and edits the list of Harmony instructions that stands beside them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using OpCode = Mono.Cecil.Cil.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.Cil
{
	public enum MoveType
	{
		Before
	}

	public sealed class ILContext
	{
		public delegate void Manipulator(ILContext il);

		private static readonly ModuleDefinition module = ModuleDefinition.CreateModule("MonoMod.Cil", ModuleKind.Dll);
		private static readonly Dictionary<short, OpCode> cecilOpCodes = typeof(CecilOpCodes)
			.GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

		// Harmony's instructions, which are what runs, and at the same index each one's Cecil form, which the
		// manipulators read.
		internal readonly List<CodeInstruction> Code;
		internal readonly List<Instruction> Instrs;

		internal ILContext(MethodBase method, IEnumerable<CodeInstruction> instructions)
		{
			Method = Import(method);
			Code = instructions.ToList();
			Instrs = Code.Select(ToCecil).ToList();
		}

		public MethodReference Method { get; }

		internal static MethodReference Import(MethodBase method) => module.ImportReference(method);

		internal static FieldReference Import(FieldInfo field) => module.ImportReference(field);

		internal static Instruction ToCecil(CodeInstruction code)
		{
			Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
			instruction.OpCode = cecilOpCodes[code.opcode.Value];
			// A method made at run time (an emitted delegate's invoker) has no reference to import; it stays as it is.
			instruction.Operand = code.operand is MethodBase method && !(method is DynamicMethod) ? Import(method)
				: code.operand is FieldInfo field ? Import(field)
				: code.operand;
			return instruction;
		}
	}

	public sealed class ILCursor
	{
		private static readonly List<Delegate> delegates = new List<Delegate>();

		private readonly ILContext context;
		private int index;
		// After a match the next search starts past it; after an edit, at the cursor.
		private bool searchFromNext;

		public ILCursor(ILContext context)
		{
			this.context = context;
		}

		public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
		{
			for (int i = index + (searchFromNext ? 1 : 0); i + predicates.Length <= context.Instrs.Count; i++)
			{
				if (Enumerable.Range(0, predicates.Length).All(j => predicates[j](context.Instrs[i + j])))
				{
					index = i;
					searchFromNext = true;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes the instruction after the cursor; jumps to it go to the one that follows.
		/// </summary>
		public void Remove()
		{
			CodeInstruction removed = context.Code[index];
			context.Code.RemoveAt(index);
			context.Instrs.RemoveAt(index);
			if (index < context.Code.Count) removed.MoveLabelsTo(context.Code[index]);
			searchFromNext = false;
		}

		/// <summary>
		/// Emits a call of the delegate at the cursor: its arguments are taken from the stack and its result is left
		/// there. The call goes through an invoker that takes the delegate's index in a static list as its last argument.
		/// </summary>
		public void EmitDelegate<T>(T cb) where T : Delegate
		{
			delegates.Add(cb);
			Insert(new CodeInstruction(OpCodes.Ldc_I4, delegates.Count - 1));
			Insert(new CodeInstruction(OpCodes.Call, Invoker(typeof(T))));
			searchFromNext = false;
		}

		private void Insert(CodeInstruction code)
		{
			context.Code.Insert(index, code);
			context.Instrs.Insert(index, ILContext.ToCecil(code));
			index++;
		}

		private static MethodInfo Invoker(Type delegateType)
		{
			MethodInfo invoke = delegateType.GetMethod("Invoke");
			Type[] parameters = invoke.GetParameters().Select(p => p.ParameterType).Concat(new[] { typeof(int) }).ToArray();
			DynamicMethod invoker = new DynamicMethod("Invoke" + delegateType.Name, invoke.ReturnType, parameters, typeof(ILCursor).Module, true);
			ILGenerator il = invoker.GetILGenerator();
			il.Emit(OpCodes.Ldsfld, typeof(ILCursor).GetField(nameof(delegates), BindingFlags.NonPublic | BindingFlags.Static));
			il.Emit(OpCodes.Ldarg, parameters.Length - 1);
			il.Emit(OpCodes.Callvirt, typeof(List<Delegate>).GetMethod("get_Item"));
			il.Emit(OpCodes.Castclass, delegateType);
			for (int i = 0; i < parameters.Length - 1; i++)
			{
				il.Emit(OpCodes.Ldarg, i);
			}
			il.Emit(OpCodes.Callvirt, invoke);
			il.Emit(OpCodes.Ret);
			return invoker;
		}
	}

	public static class ILPatternMatchingExt
	{
		public static bool MatchCall(this Instruction instr, MethodBase value)
		{
			return instr.MatchCall(out MethodReference method) && method.FullName == ILContext.Import(value).FullName;
		}

		public static bool MatchCall(this Instruction instr, out MethodReference value)
		{
			value = instr.OpCode == CecilOpCodes.Call ? instr.Operand as MethodReference : null;
			return value != null;
		}

		public static bool MatchLdsfld(this Instruction instr, FieldInfo value)
		{
			return instr.OpCode == CecilOpCodes.Ldsfld && instr.Operand is FieldReference field && field.FullName == ILContext.Import(value).FullName;
		}
	}
}

/*
 * Rebuilds a disassembled method body's bytecode and header limits. RecompileBody strips nops,
 * then sets max scope depth from the scope analyzer, max stack from a control flow graph and the
 * local count from the local analyzer, and assembles the code last. Nops are removed first so the
 * analyses and the emitted bytes cover the same list. When assembly reports warnings, the method's
 * name is printed to help find it.
 */
using System;
using SwfLibrary.Abc;
using SwfLibrary.Types;
using SwfPostprocessor.CydaTo.Analyzer;
using SwfPostprocessor.CydaTo.Disassembler;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.cfg;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Assembler
{
	public class DmbAssembler
	{
		private readonly InstructionListScopeAnalyzer _scopeanalyzer;
		private readonly InstructionListLocalAnalyzer _localanalyzer;
		private readonly ByteCodeAssembler _byteCodeAssembler;

		public DmbAssembler()
		{
			_byteCodeAssembler = new ByteCodeAssembler();
			_scopeanalyzer = new InstructionListScopeAnalyzer();
			_localanalyzer = new InstructionListLocalAnalyzer();
		}

		public void RecompileBody(DisassembledMethodBody dmb, int bodyCount)
		{

			var body = dmb.Body;

			RemoveAllNopInstructions(dmb);

			var cfg = new ControlFlowGraph(dmb);
			// The analyzed depth is added to InitScopeDepth, the depth the body starts with.
			int maxScopeDepth = _scopeanalyzer.GetMaxScopeDepth(dmb.InstructionListItems);

			// SCOPE DEPTH
			dmb.Body.MaxScopeDepth = body.InitScopeDepth + new U30 { Value = (uint)maxScopeDepth };

			// MAX STACK
			dmb.Body.MaxStack = new U30 { Value = (uint)cfg.AnalyzeStackDepth() };

			// Prints the CFG basic blocks when enabled
			PrintMethodBodyWithBasicBlocks(dmb, cfg, false);

			// LOCALs
			var method = dmb.Abc.Methods[(int)body.Method.Value];
			var paramc = method.ParameterCount;

			
			int maxLocalCount = _localanalyzer.GetMaxLocalCount(dmb.InstructionListItems);
			// LocalCount is only ever raised, never lowered, and only once the analyzed count
			// exceeds both the parameter count and the count the body already has.
			if (maxLocalCount > paramc.Value && maxLocalCount > body.LocalCount.Value)
			{
				// Example: 2 parameters, LocalCount 3 and analyzed 5 give 5; analyzed 3 leaves 3.
				body.LocalCount = new U30 { Value = (uint)maxLocalCount };
			}

			// Compile also fills in label addresses and exception offsets, so it runs after the
			// analyses that read the list.
			body.Code = _byteCodeAssembler.Compile(dmb);

			if (_byteCodeAssembler.HasWarnings)
			{
				MethodBodyUtil.ReverseLookup(dmb, false);
			}
		}

		private static void RemoveAllNopInstructions(DisassembledMethodBody dmb)
		{
			dmb.InstructionListItems.RemoveAll(x => x is NoPInstruction);
		}

		/// <summary>
		/// Debug output, printed only when doPrint is true.
		/// </summary>
		public static void PrintMethodBodyWithBasicBlocks(DisassembledMethodBody dmb, ControlFlowGraph cfg,
														  bool doPrint)
		{
			if (!doPrint)
				return;

			Console.WriteLine(string.Empty);
			Console.WriteLine("BEGIN");
			InstructionListPrinter.Print(dmb.InstructionListItems, dmb.Abc);
			cfg.PrintBasicBlocks();
			Console.WriteLine("END");
			Console.WriteLine(string.Empty);
		}
	}
}

/*
 * Holds everything produced while disassembling one method body: the intermediate instruction
 * list, the labels keyed by their identifier string, the label and exception-marker helpers, and
 * the source body with its abc file. The disassemblers fill these collections in place. Dispose
 * empties the collections and nulls every field, so the object cannot be used afterwards.
 */
using System.Collections.Generic;
using SwfLibrary.Abc;
using SwfPostprocessor.Dissassembler.Utils;
using SwfPostprocessor.CydaTo.InstructionList;
using SwfPostprocessor.CydaTo.Util;

namespace SwfPostprocessor.CydaTo.Disassembler
{
    public class DisassembledMethodBody
    {
        public List<InstructionListItem> InstructionListItems;
        public Dictionary<string, Label> Labels;
        public LabelUtil LabelUtil;
        public MethodBodyInfo Body;
        public Abc46 Abc;
        public AsExceptionUtil AsExceptionUtil;

        public DisassembledMethodBody(MethodBodyInfo bodyInfo, Abc46 abc)
        {
            Body = bodyInfo;
            Abc = abc;
            InstructionListItems = new List<InstructionListItem>();
            Labels = new Dictionary<string, Label>();
            LabelUtil = new LabelUtil();
            AsExceptionUtil = new AsExceptionUtil();
        }

        public void Dispose()
        {
            Body = null;
            Abc = null;
            Labels.Clear();
            Labels = null;
            LabelUtil.Clear();
            LabelUtil = null;
            InstructionListItems.Clear();
            InstructionListItems = null;
            AsExceptionUtil.Clear();
            AsExceptionUtil = null;
        }
    }
}

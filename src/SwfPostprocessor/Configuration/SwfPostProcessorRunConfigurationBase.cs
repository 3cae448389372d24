/*
 * Turns command-line arguments into one run mode and runs it. GetFromArgs builds a fixed, ordered
 * list of modes, asks each whether one of its flags appears anywhere in the arguments, and returns
 * the first that matches after letting it parse its own options. The matching step records where
 * the mode flag sits, and the input-path and echo parsers read the argument just after that
 * position. So the flag check must happen before ParseArgs. Modes that open a SWF parse it fully
 * and close the input first. Their output goes either to the -o path or, when none is given, back
 * over the input file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SwfLibrary;
using SwfLibrary.Types.Header;
using SwfPostprocessor.Dissassembler;
using SwfPostprocessor.CydaTo;
using SwfPostprocessor.UnityPrintDisassembler;

namespace SwfPostprocessor.Configuration {

    public class SwfPostProcessorRunConfigurationBase
    {
        /// <summary>
        /// Rebuilt with fresh instances on every GetFromArgs call. The field is static, so only the
        /// most recent list is kept.
        /// </summary>
        private static List<SwfPostProcessorRunConfigurationBase> _configurations;

        /// <summary>
        /// Position of the mode flag in the arguments. It is set only by CheckArgsForConfigType and
        /// is 0 until then.
        /// </summary>
        public int RunConfigFlagIndex { get; private set;}

        public string PathOutput { get; private set; }
        public string PathSwf { get; private set; }

        /// <summary>
        /// Filled in by each mode's constructor. The fallback mode leaves it null, which is
        /// harmless because that mode is never in the list that gets checked.
        /// </summary>
        protected IList<string> ConfigurationFlags;

        protected SwfPostProcessorRunConfigurationBase()
        {
            PathSwf = string.Empty;
            PathOutput = string.Empty;
        }

        public virtual void ParseArgs(IList<string> args)
        {
        }

        public virtual void Run()
        {
        }

        /// <summary>
        /// The flags are tried in their list order, and the first one present wins. For example,
        /// with arguments "-dasm a.swf" the index recorded is 0.
        /// </summary>
        protected bool CheckArgsForConfigType(IList<string> args)
        {
            foreach (var configFlag in ConfigurationFlags.Where(args.Contains))
            {
                RunConfigFlagIndex = args.IndexOf(configFlag);
                return true;
            }
            return false;
        }

        public void SetPathSwfFromArgs(IList<string> args)
        {
            // When the mode flag is the last argument, PathSwf stays empty, and OpenSwfFormat
            // later throws.
            if (args.Count > RunConfigFlagIndex + 1) {
                PathSwf = args[RunConfigFlagIndex + 1];
            }
        }

        /// <summary>
        /// "-o" and "-output" may appear anywhere, and the value is the argument right after them.
        /// If either is the last argument, the lookup past the end throws.
        /// </summary>
        public void SetPathOutputFromArgs(IList<string> args)
        {
            for (int i = 0; i < args.Count; i++) {
                var a = args[i];
                if (a != "-o" && a != "-output")
                    continue;
                PathOutput = args[i + 1];
                return;
            }
            // Reached only when no output flag exists. An empty path makes the modes print to the
            // console or write over the input file.
            PathOutput = string.Empty;
        }

        protected SwfFormat OpenSwfFormat()
        {
            var format = new SwfFormat();
            // The check happens before File.Open, so a missing path gives a clear
            // ArgumentException rather than a file-system error.
            if (string.IsNullOrEmpty(PathSwf)) {
                throw new ArgumentException("Invalid path to SWF : can't be null");
            }
                        
            // The whole file is parsed before the stream is closed, so the same path can then be
            // opened for output; a read that throws still closes it.
            using var fsin = File.Open(PathSwf, FileMode.Open, FileAccess.Read);
            format.Read(fsin);
            fsin.Close();
            fsin.Dispose();
            return format;
        }

        /// <summary>
        /// The list order decides ties. With "-e hi -d x.swf", the disassembler is checked before
        /// echo and wins, because "-d" appears anywhere in the arguments. Where is lazy, so
        /// checking stops at the first match.
        /// </summary>
        public static SwfPostProcessorRunConfigurationBase GetFromArgs(IList<string> args)
        {
            _configurations = new List<SwfPostProcessorRunConfigurationBase>
            {
                new SwfPostProcessorRunConfigurationDasm(),
                new SwfPostProcessorRunConfigurationUDasm(),
                new SwfPostProcessorRunConfigurationEcho(),
                new SwfPostProcessorRunConfigurationPrintConstants(),
                new SwfPostProcessorRunConfigurationUpp(),
                new SwfPostProcessorRunConfigurationDefineBinaryTagVerifier(),
            };

            // With no arguments, or no recognized flag, the fallback mode is returned and prints
            // usage.
            if (args.Count > 0) {
                foreach (var runConfiguration in _configurations.Where(runConfiguration =>
                                runConfiguration.CheckArgsForConfigType(args))) {
                    runConfiguration.ParseArgs(args);
                    return runConfiguration;
                }
            }
            return new SwfPostProcessorRunConfigurationNone();
        }

        protected FileStream GetFileOutput()
        {
            // Without -o this opens the input path with FileMode.Create, which truncates it. That
            // only works because OpenSwfFormat has already closed the read stream.
            return File.Open(PathOutput != string.Empty ? PathOutput : PathSwf, FileMode.Create, FileAccess.Write);
        }

        protected void CloseFileOutput(FileStream fileOutput)
        {
            fileOutput.Close();
            fileOutput.Dispose();
        }

        protected void PrintStart(string name)
        {
            Console.WriteLine("Starting : {0}", name);
        }
    }

    public class SwfPostProcessorRunConfigurationDasm : SwfPostProcessorRunConfigurationBase
    {
        public string ClassDef = string.Empty;
        /// <summary>
        /// Address and body output are on by default and can only be switched off, by "-na" and
        /// "-nb".
        /// </summary>
        public bool EmitAddressInfo = true;
        public bool EmitBodyInfo = true;

        public SwfPostProcessorRunConfigurationDasm()
        {
            ConfigurationFlags = new List<string>() { "-d", "-dasm" };
        }

        public override void Run()
        {
            PrintStart("Dasm");
            var swf = OpenSwfFormat();
            var disassembler = new DisassemblerAs3C();
            disassembler.Parse(swf, ClassDef, EmitBodyInfo, EmitAddressInfo);

            // An empty output path sends the listing to the console, so the input file is never
            // truncated in this mode.
            if (string.Empty == PathOutput) {
                disassembler.EmitToConsole();
            } else {
                var fileOutput = GetFileOutput();        
                disassembler.EmitToStream(fileOutput);
                CloseFileOutput(fileOutput);
            }
        }

        public override void ParseArgs(IList<string> args)
        {
            SetPathSwfFromArgs(args);
            SetPathOutputFromArgs(args);
            for (var i = 0; i < args.Count; i++)
            {
                var s = args[i];
                switch (s)
                {
                    case "-na":
                        EmitAddressInfo = false;
                        break;
                    case "-cd":
                        // The pre-increment skips the class name so it is not matched again as an
                        // option. "-cd" as the last argument makes this read past the end.
                        ClassDef = args[++i];
                        break;
                    case "-nb":
                        EmitBodyInfo = false;
                        break;
                }
            }
        }
    }

    public class SwfPostProcessorRunConfigurationDefineBinaryTagVerifier : SwfPostProcessorRunConfigurationBase
    {
        public SwfPostProcessorRunConfigurationDefineBinaryTagVerifier()
        {
            ConfigurationFlags = new List<string>() { "-vb", "-verifybinary" };
        }

        public override void ParseArgs(IList<string> args)
        {
            SetPathSwfFromArgs(args);
        }

        /// <summary>
        /// Creating the printer is the whole action. Only the input path is parsed, and no file is
        /// written.
        /// </summary>
        public override void Run()
        {
            PrintStart("VerifyBinary");
            var swf = OpenSwfFormat();
            new DefineBinaryTagPrinter(swf);
        }
    }

    public class SwfPostProcessorRunConfigurationEcho : SwfPostProcessorRunConfigurationBase
    {
        private string _echoString;

        public SwfPostProcessorRunConfigurationEcho()
        {
            ConfigurationFlags = new List<string>() { "-e", "-echo" };
        }

        public override void Run()
        {
            PrintStart("Echo");
            Console.WriteLine(_echoString);
        }

        /// <summary>
        /// The text to echo is the argument right after the mode flag. No SWF is read in this mode,
        /// and a flag with nothing after it throws here.
        /// </summary>
        public override void ParseArgs(IList<string> args)
        {
            _echoString = args[RunConfigFlagIndex + 1];
        }
    }

    /// <summary>
    /// Fallback mode with no flags, returned when nothing matches. Running it only prints usage.
    /// </summary>
    public class SwfPostProcessorRunConfigurationNone : SwfPostProcessorRunConfigurationBase
    {
        public override void Run()
        {
            Console.WriteLine("Usage : -upp [inputfile] -o [outputfile] -c[zlib/lzma/none] ");
        }

        public override void ParseArgs(IList<string> args)
        {
            
        }
    }

    public class SwfPostProcessorRunConfigurationPrintConstants : SwfPostProcessorRunConfigurationBase
    {
        public SwfPostProcessorRunConfigurationPrintConstants()
        {
            ConfigurationFlags = new List<string>() { "-cpr" };
        }

        /// <summary>
        /// Both the input path and the optional -o path are read, and Run decides between console
        /// and file.
        /// </summary>
        public override void ParseArgs(IList<string> args)
        {
            SetPathSwfFromArgs(args);
            SetPathOutputFromArgs(args);
        }

        public override void Run()
        {
            PrintStart("ConstantPrinter");
            var swf = OpenSwfFormat();
            // Without -o the constants go to the console, so the input file is never opened for
            // writing.
            if (string.Empty == PathOutput) {
                new StringConstantPrinter(swf, Console.OpenStandardOutput());
                return;
            }
            var fileoutput = GetFileOutput();
            new StringConstantPrinter(swf, fileoutput);
            CloseFileOutput(fileoutput);
        }
    }

    public class SwfPostProcessorRunConfigurationUDasm : SwfPostProcessorRunConfigurationBase
    {
        public SwfPostProcessorRunConfigurationUDasm()
        {
            ConfigurationFlags = new List<string>() { "-udasm" };
        }

        /// <summary>
        /// Only the input path is parsed. Any -o argument is ignored by this mode.
        /// </summary>
        public override void ParseArgs(IList<string> args)
        {
            SetPathSwfFromArgs(args);
        }

        public override void Run()
        {
            PrintStart("UDasm");
            var unityDisasm = new UnityDisassembler();
            unityDisasm.DisassembleSwf(OpenSwfFormat());
        }
    }

    public class SwfPostProcessorRunConfigurationUpp : SwfPostProcessorRunConfigurationBase
    {
        public bool NativeSkip;

        public bool InjectTelemetry;
        /// <summary>
        /// "-mnew" is the only option that sets the modifier mode, and it sets the value already
        /// given here.
        /// </summary>
        public ModifierMode ModifierMode = ModifierMode.New;

        public bool RemoveMopsWorkaround;
        /// <summary>
        /// When no compression flag is given, this keeps the enum's default value.
        /// </summary>
        public SwfCompression Compression;

        public SwfPostProcessorRunConfigurationUpp()
        {
            ConfigurationFlags = new List<string>() { "-upp", "-unity-postpro" };
        }

        /// <summary>
        /// Compilation, binary-tag replacement and optional telemetry all receive the same
        /// SwfFormat object. Writing comes last, so the output reflects every step run before it.
        /// </summary>
        public override void Run()
        {
            PrintStart("UPP");
            var swf = OpenSwfFormat();
            var cydaTo = new CompilerUnity(swf, ModifierMode, NativeSkip, RemoveMopsWorkaround);
            cydaTo.Compile();

            var binaryReplacer = new DefineBinaryTagReplacer(swf);           
            binaryReplacer.Replace();

            if (InjectTelemetry)
                new AdvancedTelemetryInjection(swf).Inject();

            // Without -o, the processed SWF replaces the input file.
            var fileoutput = GetFileOutput();        
            swf.Write(fileoutput, Compression);
            CloseFileOutput(fileoutput);
        }

        public override void ParseArgs(IList<string> args)
        {
            SetPathSwfFromArgs(args);
            SetPathOutputFromArgs(args);
            // Options are matched anywhere in the arguments, and a later compression flag
            // overrides an earlier one. For example, "-czlib -cnone" yields None.
            foreach (var s in args)
            {
                switch (s)
                {
                    case "-czlib":
                        Compression = SwfCompression.Zlib;
                        break;
                    case "-clzma":
                        Compression = SwfCompression.Lzma;
                        break;
                    case "-cnone":
                        Compression = SwfCompression.None;
                        break;
                    case "-mnew":
                        ModifierMode = ModifierMode.New;
                        break;
                    case "-11dot2":
                        RemoveMopsWorkaround = true;
                        break;
                    case "-nativeskip":
                        NativeSkip = true;
                        break;
                    case "-inject-telemetry":
                        InjectTelemetry = true;
                        break;
                }
            }
        }
    }
}

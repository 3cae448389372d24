using System.IO;
using SwfLibrary;
using SwfLibrary.Types;
using SwfLibrary.Types.Tags;
using FileAttributes = SwfLibrary.Types.Tags.FileAttributes;

namespace SwfPostprocessor.CydaTo
{
    /// <summary>
    /// Adds the EnableTelemetry tag that lets a profiler read the player's advanced telemetry.
    /// </summary>
    public class AdvancedTelemetryInjection
    {
        private const int TagEnableTelemetry = 93;

        private readonly SwfFormat _swf;

        public AdvancedTelemetryInjection(SwfFormat swf)
        {
            _swf = swf;
        }

        /// <summary>
        /// Inserts the tag, its body two reserved zero bytes, right after FileAttributes, unless
        /// the file has one already.
        /// </summary>
        public void Inject()
        {
            if (_swf.Tags.Exists(tag => tag.Header.Type == TagEnableTelemetry))
            {
                return;
            }
            var telemetry = new Tag();
            telemetry.Header.Type = TagEnableTelemetry;
            telemetry.Header.Length = 2;
            telemetry.Body = new DefaultBody(telemetry);
            telemetry.Body.ReadExternal(new BinaryReader(new MemoryStream(new byte[2])));
            _swf.Tags.Insert(_swf.Tags.FindIndex(tag => tag.Body is FileAttributes) + 1, telemetry);
        }
    }
}

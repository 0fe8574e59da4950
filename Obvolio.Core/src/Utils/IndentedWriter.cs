using System.IO;

namespace Obvolio.Utils
{
    /// <summary>
    /// Writes lines to a TextWriter, each indented by Indent steps of four spaces.
    /// </summary>
    public class IndentedWriter
    {
        TextWriter _target;

        public IndentedWriter(TextWriter target)
        {
            _target = target;
        }

        public int Indent { get; set; }

        /// <summary>
        /// Writes one indented line; the text is used as is when there are no args.
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            _target.Write(new string(' ', Indent * 4));
            _target.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}

using System.Diagnostics;
using System.IO;

namespace StorageUtils
{
    /// <summary>
    /// A TextWriterTraceListener that writes only messages that come from the StorageUtils dll. 
    /// Used to make sure messages from other assemblies don't intermingle with those of StorageUtils 
    /// in the same log file.
    /// </summary>
    internal class StorageUtilsTextWriterTraceListener : TextWriterTraceListener
    {
        public StorageUtilsTextWriterTraceListener(Stream stream) : base(stream) { }
        public override void WriteLine(string message, string category)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            if (!category.Equals(Globals.CurrentAssemblyName, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            base.WriteLine(message);
        }

        // Messages without a category can't be told to come from StorageUtils: they are dropped.
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }
    }
}

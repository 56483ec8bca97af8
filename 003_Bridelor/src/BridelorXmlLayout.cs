using System;
using log4net.Layout;
using System.Xml;
using log4net.Core;

namespace Bridelor
{
    public class BridelorXmlLayout : XmlLayoutBase
    {
        private static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        /// <summary>
        /// Writes a log4j-style event element so log4j XML viewers can read it; element names carry
        /// the log4j prefix as literal text.
        /// </summary>
        protected override void FormatXml(XmlWriter writer, LoggingEvent loggingEvent)
        {
            // Write the event start element
            writer.WriteStartElement("log4j:event");
            writer.WriteAttributeString("logger", loggingEvent.LoggerName);
            // Timestamp is milliseconds since 1970-01-01 UTC, e.g. 1970-01-01 00:00:01.5 UTC gives
            // "1500".
            TimeSpan elapsedTime = loggingEvent.TimeStamp.ToUniversalTime().Subtract(Epoch);
            writer.WriteAttributeString("timestamp", elapsedTime.TotalMilliseconds.ToString("0"));
            writer.WriteAttributeString("level", loggingEvent.Level.ToString());
            writer.WriteAttributeString("thread", loggingEvent.ThreadName);
            writer.WriteElementString("log4j:message", loggingEvent.RenderedMessage);

            // Write out the location information
            string startFolder = @"CustomerUI";
            string filename = loggingEvent.LocationInformation.FileName; // get full source file path
            // Keeps only the part of the path after "CustomerUI", e.g.
            // "C:\src\CustomerUI\Extras\MRU.cs" becomes "\Extras\MRU.cs"; paths without it are
            // written in full.
            int psth = filename.IndexOf(startFolder);
            if (psth >= 0)
                filename = filename.Substring(psth + startFolder.Length);
            writer.WriteStartElement("log4j:locationInfo");
            // Events raised through a method named LogEvent get empty location attributes, since
            // the caller location would point at the logging helper.
            if (loggingEvent.LocationInformation.MethodName == "LogEvent")
            {
                // Do not use .WriteAttributeString("file", null); as it causes an
                // exception to get thrown. Needs to end up in final XML that frontend can parse.
                writer.WriteAttributeString("class", "");
                writer.WriteAttributeString("method", "");
                writer.WriteAttributeString("file", "");
                writer.WriteAttributeString("line", "");
            }
            else
            {
                writer.WriteAttributeString("class", loggingEvent.LocationInformation.ClassName);
                writer.WriteAttributeString("method", loggingEvent.LocationInformation.MethodName);
                writer.WriteAttributeString("file", filename);
                writer.WriteAttributeString("line", loggingEvent.LocationInformation.LineNumber);
            }
            writer.WriteEndElement();

            // Write the event end element
            writer.WriteEndElement();
        }
    }
}

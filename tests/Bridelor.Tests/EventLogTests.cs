/*
 * Checks the event log by sending log4net output to an in-memory appender, set up fresh in the
 * constructor; xUnit makes a new instance for each test, so each test sees only its own events.
 * One test calls the Event methods and compares logger name and message text. The other formats a
 * hand-built logging event with BridelorXmlLayout and checks the XML's start, location attributes
 * and end.
 */
using System;
using System.IO;
using System.Linq;
using Bridelor;
using log4net.Appender;
using log4net.Core;
using Xunit;

/// <summary>
/// The event log: Event writes "category|type|content|more" lines to the Event and Trace loggers;
/// BridelorXmlLayout writes a logged event as a log4j event element.
/// </summary>
public class EventLogTests
{
    private readonly MemoryAppender appender = new MemoryAppender();

    public EventLogTests()
    {
        // Resetting first keeps appenders from earlier test instances from piling up on the root
        // logger.
        log4net.LogManager.ResetConfiguration();
        log4net.Config.BasicConfigurator.Configure(appender);
    }

    private string[] Logged()
    {
        // The logger name prefix is what tells Event lines from Trace lines.
        return appender.GetEvents().Select(e => e.LoggerName + ": " + e.RenderedMessage).ToArray();
    }

    [Fact]
    public void Events_GoToTheEventOrTraceLog_AsDividedFields()
    {
        // The trailing line break is dropped: the expected line reads "Protocol 1".
        Event.LogEvent(Event.RUN, Event.START, "Protocol 1\r\n");
        Event.LogTrace(Event.DEVICE, Event.UPDATE_TYPE, Event.FIRMWARE, Event.CHECK);
        Event.LogErrorEvent(Event.DEVICE, "-5", "No plate", "Load a plate");
        Event.LogGxP(Event.GXP_PROTOCOL, Event.GXP_ACTION_SAVE, "p.pddt");
        // With the last argument false this load is expected to log nothing, so six calls give
        // five lines.
        Event.LogGxP(Event.GXP_PROTOCOL, Event.GXP_ACTION_LOAD, "p.pddt", null, null, null, null, false);
        Event.LogEvent(null, Event.END);

        Assert.Equal(new[]
        {
            "Event: RUN|START|Protocol 1|",
            "Trace: DEVICE|UPD|FIRMWARE|CHECK",
            "Event: DEVICE|ERR|-5|No plate|Load a plate",
            "Event: PROTOCOL|SAVE|p.pddt|",
            "Event: |END||",
        }, Logged());
        // Error and trace events are logged at Info too.
        Assert.True(appender.GetEvents().All(e => e.Level == Level.Info));
    }

    private static string Format(string method, string file)
    {
        var layout = new BridelorXmlLayout();
        layout.ActivateOptions();
        var text = new StringWriter();
        // One second and 500 ms after the epoch is 1500 ms, the timestamp="1500" checked below.
        layout.Format(text, new LoggingEvent(new LoggingEventData
        {
            LoggerName = "Event",
            Level = Level.Info,
            Message = "RUN|START||",
            ThreadName = "5",
            TimeStampUtc = new DateTime(1970, 1, 1, 0, 0, 1, 500, DateTimeKind.Utc),
            LocationInfo = new LocationInfo("Bridelor.Event", method, file, "42"),
        }));
        return text.ToString();
    }

    /// <summary>
    /// The first case trims the file path to what follows its CustomerUI folder. The second keeps a
    /// path without that folder whole. With method LogEvent all four location attributes come out
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("LogFormatted", @"C:\src\CustomerUI\Extras\Event.cs", "class=\"Bridelor.Event\" method=\"LogFormatted\" file=\"\\Extras\\Event.cs\" line=\"42\"")]
    [InlineData("LogFormatted", @"C:\src\Event.cs", "file=\"C:\\src\\Event.cs\"")]
    [InlineData("LogEvent", @"C:\src\Event.cs", "class=\"\" method=\"\" file=\"\" line=\"\"")]
    public void XmlLayout_WritesALog4jEvent_WithTheLocationTrimmedOrBlank(string method, string file, string location)
    {
        string xml = Format(method, file).TrimEnd();
        Assert.StartsWith("<log4j:event logger=\"Event\" timestamp=\"1500\" level=\"INFO\" thread=\"5\"><log4j:message>RUN|START||</log4j:message><log4j:locationInfo ", xml);
        Assert.Contains(location, xml);
        Assert.EndsWith(" /></log4j:event>", xml);
    }
}

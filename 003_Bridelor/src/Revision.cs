namespace Bridelor {
    using System;
    using System.Windows;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Diagnostics;
    using System.Xml.XPath;
    using System.Xml;    

    using log4net;


    // List of times the protocol was unlocked (or created)

    public class Revision {

        /// <summary>
        /// Shared by all revisions. Parse problems are logged as warnings rather than thrown.
        /// </summary>
        static ILog logger = LogManager.GetLogger("Debug");

        // The time that the user entered a screen after it was locked, disabling the fields
        public DateTime Time {get; private set;}

        // Who entered the screen (only valid locally)
        public string User {get; private set;}

        public string Name {get; private set;}

        // Non-null only when we've opened a screen and haven't finished making changes
        static Revision CurrentRevision = null;

        /// <summary>
        /// Set by any attribute or element that fails to parse. ReadFromXML clears it before
        /// parsing and returns it afterward.
        /// </summary>
        bool ParseError;

        public Revision(string Name = null) {

            Time            = DateTime.Now;
            User            = Environment.UserDomainName + @"\" + Environment.UserName;
            this.Name       = Utils.TrimmedOrNull(Name);

        }

        /// <summary>
        /// Moves the open revision, if any, into the current protocol's list and clears it, so the
        /// same revision is never appended twice.
        /// </summary>
        public static void LockCurrentRevision() {
            
            if (CurrentRevision == null)
                return;

            // Append the changes
            Globals.CurrentProtocol.Revisions.Add(CurrentRevision);

            CurrentRevision = null;

        }

        #region XML Import / Export
        void ParseAttributesAndElements(XPathNavigator nav) {

            // Blank values are skipped, so an empty attribute keeps the default from the
            // constructor, such as the current time.
            if (String.IsNullOrWhiteSpace(nav.Value))
                return;

            try {

                // Names are compared in lower case, so "Time", "TIME" and "time" are treated the
                // same.
                switch (nav.Name.ToLowerInvariant()) {

                    case "time":
                        // using default functionality gives seconds as integers. Actual values have fractions, sometime more than 7 digits, so custom parse is required
                        // eg "2012-05-18T16:49:30.525"
                        // can't DateTime.Parse b/c format require 2-digit years and offsets in three.
                        // Number of digits in the seconds fraction has changed across versions and releases, so just discard and preserve precision to the seconds.
                        // Previous programs used OADates which rely on fragile 1900/1970 offset calcs not safe for all .NET versions, plus they're not readable otherwise
                        try {
                            Time = nav.ValueAsDateTime;
                        } catch (Exception ex) {
                            string s1 = nav.Value;
                            string s2 = @"(.*)T(\d\d)\.(\d\d)\.(\d\d)(.*)";                            
                            Match match = Regex.Match(s1, s2);
                            if (match.Success) {
                                string s3 = @"$1T$2:$3:$4$5";
                                string CustomSplitString = Regex.Replace(s1, s2, s3);

                                Time = DateTime.Parse(CustomSplitString);

                            } else {
                                // Time still holds the constructor's DateTime.Now here, so the log
                                // shows the load time rather than the stored time.
                                logger.Warn("Exception parsing revision @ " + Time.ToString() + ":\n" + Utils.ExceptionString(ex));
                                ParseError = true;
                            }
                        }

                        break;

                    case "userid":
                        User = nav.Value;
                        break;

                    case "name":
                        Name = nav.Value;
                        break;

                }

            } catch (Exception ex) {
                ParseError = true;
                logger.Warn("Exception parsing revision @ " + Time.ToString() + ":\n" + Utils.ExceptionString(ex));
            }
        }

        public bool ReadFromXML(XPathNavigator nav) {
            ParseError = false;
            XML.ParseAttributesAndChildren(nav, ParseAttributesAndElements);
            // Returns true on failure, not on success.
            return ParseError;

        }

        void WriteToXML(XmlWriter writer) {
            writer.WriteStartElement("Revision");
            string s1 = Utils.FormatXMLDateAndTime(Time, true);
            writer.WriteAttributeString("Time", s1);

            writer.WriteAttributeString("UserID", User);
            if (!String.IsNullOrWhiteSpace(Name))
                writer.WriteAttributeString("Name", Name);


            writer.WriteEndElement();

        }

        /// <summary>
        /// Each save opens a fresh revision for this session and writes it after the stored list,
        /// without adding it to that list yet.
        /// </summary>
        public static void WriteRevisionListToXML(XmlWriter writer, List<Revision> revisions, string revision_name = null) {
            revision_name = Utils.TrimmedOrNull(revision_name);

            /// Close the current revision
            if (CurrentRevision != null && CurrentRevision.Name != revision_name)
                LockCurrentRevision();
            
            // Made even when the name is unchanged, so the written Time is the time of the latest
            // save.
            CurrentRevision = new Revision(revision_name);
            writer.WriteStartElement("Revisions");
            // Write all the old revisions
            foreach (Revision revision in revisions)
                revision.WriteToXML(writer);

            CurrentRevision.WriteToXML(writer);
            writer.WriteEndElement();         

        }
        #endregion

    }
}

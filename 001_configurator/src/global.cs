/*
 * Holds shared static state and helpers: the current overlay mode, two fixed seven-entry lists,
 * the active profile and layout, and ready and busy flags. A single overlay form, built once in
 * the static constructor, is shown, hidden and given messages through the overlay methods, which
 * marshal onto the form's thread when called from elsewhere. The overlayVisible flag makes
 * repeated show or hide calls do nothing until the opposite call runs. The remaining helpers
 * normalise settings values with numeric clamps, path checks that fall back to a default, and
 * character checks that fall back when a code is not recognised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ActiveProfile = HPD.D100;
using Device100 = HPD.D100;

namespace configurator
{
    public static class global
    {

        internal static OverlayMode CurrentMode = OverlayMode.Normal;

        /// <summary>
        /// The readonly modifier fixes only the list reference, so other code in the assembly can
        /// still add, remove or reorder entries in this list and in ResourceNames.
        /// </summary>
        internal static readonly List<int> CodeList = new List<int>(new int[7] 
        {
			70,
			79,
			81,
			82,
			91,
			93,
			94
		});

        internal static readonly List<string> ResourceNames = new List<string>(new string[7] 
        {
			"Black",
			"Cyan",
			"Magenta",
			"Yellow",
			"Spot 1",
			"Spot 2",
			"Spot 3"
		});

        internal static ActiveProfile ActiveProfileValue;

        /// <summary>
        /// Starts at -1, which is below any valid zero-based list index.
        /// </summary>
        internal static int ActiveIndex = -1;

        internal static Device100 CurrentLayout = null;

        internal static bool IsReady = false;

        internal static bool IsBusy = false;

        /// <summary>
        /// Only ShowOverlay and HideOverlay change this flag; it is never read back from the form
        /// itself.
        /// </summary>
        private static bool overlayVisible = false;

        private static TimerForm overlayForm;

        private static BackgroundWorker worker;

        /// <summary>
        /// Runs once, before the first use of any member, so the overlay form and worker exist
        /// before any overlay method touches them.
        /// </summary>
        static global()
        {
            overlayForm = new TimerForm();

            worker = new BackgroundWorker();
        }

        // Highlighting support
        public static void ShowOverlay(Point aLocation, int aPressTimeOut, int aAuxMode)
        {
            // The flag is set before the form is shown, so a second call while the overlay is
            // visible neither moves it nor changes its timeout; HideOverlay has to run first.
            if (overlayVisible == false)
            {
                overlayVisible = true;
                // Invoke blocks until the form's thread has run the delegate, so the form is
                // already placed and shown when this method returns.
                if (overlayForm.InvokeRequired)
                {
                    // The form is updated, shown and brought to front on the UI thread here.
                    overlayForm.Invoke(new MethodInvoker(() =>
                    {
                        overlayForm.PlaceAt(aLocation, aPressTimeOut, aAuxMode);
                        overlayForm.Show();
                        overlayForm.BringToFront();
                    }));
                    return;                  
                }
                overlayForm.PlaceAt(aLocation, aPressTimeOut, aAuxMode);
                overlayForm.Show();
                overlayForm.BringToFront();
            }
        }

        public static void HideOverlay()
        {
            // Hides only when the flag says the overlay is shown, so calling this twice is
            // harmless.
            if (overlayVisible == true)
            {
                if (overlayForm.InvokeRequired)
                {
                    overlayForm.Invoke(new MethodInvoker(() => overlayForm.Hide()));
                }
                else
                {
                    overlayForm.Hide();
                }
                
                // Cleared on both paths after the form is hidden, so the next ShowOverlay call
                // takes effect again.
                overlayVisible = false;
            }
        }

        /// <summary>
        /// Sets the message whether or not the overlay is currently visible.
        /// </summary>
        public static void ShowMessage(string aStr)
        {
            if (overlayForm.InvokeRequired)
            {
                overlayForm.Invoke(new MethodInvoker(() => overlayForm.SetMessage(aStr)));
                return;
            }
            overlayForm.SetMessage(aStr);
        }

        public static bool IsOverlayVisible()
        {
            return overlayVisible;
        }

        public static void BringOverlayToFront()
        {
            overlayForm.BringToFront();
            overlayForm.Focus();
        }

        // Set culture to "en-US" for consistency on each machine.
        public static System.Globalization.CultureInfo ApplyCulture()
        {
            // Only the calling thread's culture and UI culture change; the returned object lets
            // the caller apply the same culture to other threads.
            System.Globalization.CultureInfo mCultureInfo = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = mCultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = mCultureInfo;
            return mCultureInfo;
        }

        // Constrainers
        public static int ClampToZeroOne(int aFloatingPointMode)
        {
            // For example -4 becomes 0, 7 becomes 1, and 0 or 1 pass through unchanged.
            if (aFloatingPointMode < 0)
            {
                aFloatingPointMode = 0;
            }
            else if (aFloatingPointMode > 1)
            {
                aFloatingPointMode = 1;
            }
            return aFloatingPointMode;
        }

        public static int ClampFlag(int aIsLHMode)
        {
            if (aIsLHMode < 0)
            {
                aIsLHMode = 0;
            }
            else if (aIsLHMode > 1)
            {
                aIsLHMode = 1;
            }
            return aIsLHMode;
        }

        public static int ClampToRange0To3(int aSampleValueConvMode)
        {
            // Keeps 0 to 3 inclusive, so 5 gives 3 and -1 gives 0.
            if (aSampleValueConvMode < 0)
            {
                aSampleValueConvMode = 0;
            }
            else if (aSampleValueConvMode > 3)
            {
                aSampleValueConvMode = 3;
            }
            return aSampleValueConvMode;
        }

        public static int ClampToRange0To2(int aJustificationMode)
        {
            if (aJustificationMode < 0)
            {
                aJustificationMode = 0;
            }
            else if (aJustificationMode > 2)
            {
                aJustificationMode = 2;
            }
            return aJustificationMode;
        }

        public static int ClampMinZero(int aShift)
        {
            // Only negatives are raised; there is no upper limit, so 1000 is returned unchanged.
            if (aShift < 0)
            {
                aShift = 0;
            }
            return aShift;
        }

        public static double ClampDoubleMinZero(double aStart)
        {
            // A negative value such as -0.5 becomes 0, while NaN fails the comparison and is
            // returned as it is.
            if (aStart < 0)
            {
                aStart = 0;
            }
            return aStart;
        }

        // Check for valid directories.
        public static string ResolveExistingPath(string aIdealPath, string aFolder)
        {
            // Returns aFolder when that directory exists at call time, otherwise aIdealPath, which
            // is itself not checked.
            string rPath = aFolder;
            if (System.IO.Directory.Exists(rPath) == false)
            {
                return aIdealPath;
            }
            return rPath;
        }

        public static string GetFileNameOrFallback(string aIdealPathAndFileName, string aPathAndFileName)
        {
            string rPath = aPathAndFileName;
            try
            {
                String fileName = System.IO.Path.GetFileName(rPath);
                String dir = System.IO.Path.GetDirectoryName(rPath);
                // A bare file name gives an empty directory and a null path gives null, and
                // Directory.Exists is false for both, so these cases fall back too.
                if (!System.IO.Directory.Exists(dir))
                {
                    return aIdealPathAndFileName;
                }
            }
            catch
            {
                // Any exception raised by the path calls yields the fallback instead of
                // propagating.
                return aIdealPathAndFileName;
            }
            // Only the directory is checked; the file itself need not exist.
            return rPath;
        }

        // Alert Mode
        public static int ClampLevelTo2(int aAlertMode)
        {
            if (aAlertMode < 0)
            {
                aAlertMode = 0;
            }
            else if (aAlertMode > 2)
            {
                aAlertMode = 2;
            }
            return aAlertMode;
        }


        // Detect Button Type
        public static char SelectCharOnMatch(char aIdealOperatorButton, char aOperatorButton)
        {
            // Use default type
            char rType = aOperatorButton;
            // Matching is case-sensitive, so 'U' is not treated as 'u' and yields
            // aIdealOperatorButton.
            switch (rType)
            {
                case 'u':  // Up
                    break;
                case 'n':  // Enter
                    break;
                case 'p':  // Pause
                    break;
                default:  // Invalid
                    rType = aIdealOperatorButton;
                    break;
            }
            return rType;
        }

        // Logging
        public static char SelectCharOnMatchCase(char aIdealAmberMode, char aAmberMode)
        {
            // Use default type
            char rType = aAmberMode;
            // 'M' and 'm' are separate accepted values here; any other character, for example 'x',
            // gives aIdealAmberMode.
            switch (rType)
            {
                case 'M':  // Manual
                    break;
                case 'm':  // Minutes
                    break;
                case 'u':  // UUID
                    break;
                case 'n':  // None
                    break;
                case 'p':  // Pause
                    break;
                default:  // Invalid
                    rType = aIdealAmberMode;
                    break;
            }
            return rType;
        }

        // Analyze
        public static int ClampPercent(int aCombThreshold)
        {
            // The lower bound is 1, not 0, so 0 becomes 1 and 150 becomes 100.
            if (aCombThreshold < 1)
            {
                aCombThreshold = 1;
            }
            else if (aCombThreshold > 100)
            {
                aCombThreshold = 100;
            }
            return aCombThreshold;
        }
        public static double ClampMinPointOne(double aMarginSeconds)
        {
            // Any value under 0.1, including 0 and negatives, becomes 0.1; there is no upper
            // bound.
            if (aMarginSeconds < 0.1)
            {
                aMarginSeconds = 0.1;
            }
            return aMarginSeconds;
        }
        public static int ClampToRange0To8(int aAlgorithmMode)
        {
            // Keeps 0 to 8 inclusive, so 9 gives 8 and -2 gives 0.
            if (aAlgorithmMode < 0)
            {
                aAlgorithmMode = 0;
            }
            else if (aAlgorithmMode > 8)
            {
                aAlgorithmMode = 8;
            }
            return aAlgorithmMode;
        }
    }

}

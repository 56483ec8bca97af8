/*
 * Manages UI strings and fonts through WPF application resources. SetLanguage stores the new
 * language code, swaps the merged string dictionary loaded from embedded resources for that
 * language, and sends a LanguageChange global event; the default "us" strings are never merged in.
 * The GetString family looks keys up with TryFindResource, and the parameter and plural variants
 * build on it by choosing a key and passing arguments to string.Format. LanguageObject falls back
 * to the application's font resources when no per-language font is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Resources;
using System.Windows.Media;
using System.Linq;
using log4net;

namespace Bridelor {
	public static class UILocalization {
		static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

		public const string DefaultLanguage = "us";
		static string _current_language = DefaultLanguage;
		public static string CurrentLanguage {
			get => _current_language;
		}
		/// <summary>
		/// The one extra dictionary merged for a non-default language, kept so it can be removed on
		/// the next change.
		/// </summary>
		static ResourceDictionary CurrentStringDictionary = null;

		public static List<LanguageObject> AvailableLanguages = null;

		private static void MergeStringDictionary(string Language) {
			// The comparison ignores case, so "US" also loads nothing.
			if (string.Compare(Language, DefaultLanguage, true) == 0)
				return;
			CurrentStringDictionary = Utils.LoadEmbeddedDictionary("Bridelor.Resources.Strings", Language);
			Application.Current.Resources.MergedDictionaries.Add(CurrentStringDictionary);
		}

		private static void LoadStrings(string Language) {
			// The previous language's dictionary is removed first, so at most one extra dictionary
			// stays merged.
			if (CurrentStringDictionary != null) {
				Application.Current.Resources.MergedDictionaries.Remove(CurrentStringDictionary);
				CurrentStringDictionary = null;
			}
			// Example: "FR" is lowercased to "fr" before loading, while "US" passes this check but
			// is then rejected by the case-insensitive compare in MergeStringDictionary.
			if(Language != DefaultLanguage) { 
				Language = Language.ToLower();
				MergeStringDictionary(Language);
			} 
			logger.Debug("Merged Dictionary count: " + Application.Current.Resources.MergedDictionaries.Count);
		}

		public static bool Initialize() {
			AvailableLanguages = LoadLanguages();
			return false;
		}

		public static bool SetLanguage(string NewLanguage) {
			try {
				if (String.IsNullOrEmpty(NewLanguage))
					NewLanguage = DefaultLanguage;
				// Returns false without reloading when the language is unchanged; true is returned
				// only when an exception is caught.
				if (NewLanguage == _current_language)
					return false;

				logger.Debug("Setting language to " + NewLanguage);
				_current_language = NewLanguage;
				LoadStrings(_current_language);
				Globals.SendGlobalEvent(GlobalEvents.LanguageChange, null);
			} catch (Exception excep) {
				logger.Error("Exception setting language to " + NewLanguage + ":\n" + Utils.ExceptionString(excep, ""));
				return true;
			}
			return false;
		}

		public static string GetString(string StringKey, bool Translate = false) {
			if (StringKey == null)
				return null;
			string ret;
			try {
				ret = Application.Current.TryFindResource(StringKey) as string;
				if (ret == null)
					return "[" + StringKey + "]";
			} catch {
				return "[" + StringKey + "]";
			}

			ret = Utils.NotNull(ret);
			// Turns the two-character sequence backslash-n stored in resources into a real
			// newline.
			ret = ret.Replace("\\n", "\n");
			if (Translate)
				return Utils.TranslateNewlineAndReturn(ret);
			return ret;
		}

		public static string GetStringWithParameter(string MessageKey, object Param, bool Translate = false) {
			object[] P = null;
			if (Param != null)
				P = new object[] { Param };
			return GetStringWithParameters(MessageKey, P, Translate);
		}

		public static string GetStringWithParameters(string MessageKey, Object[] Params, bool Translate = false) {
			string ret = GetString(MessageKey, Translate);
			// Without parameters the string is returned unformatted, so any braces in it are left
			// as they are.
			if (Params != null)
				ret = string.Format(ret, Params);
			return ret;
		}

		public static string GetStringWithParameters(string MessageKey, params Object[] Params) {
			return GetStringWithParameters(MessageKey, Params, false);
		}

		public static string GetPluralString(string MessageKeyBase, int Qty, bool Translate = false) {
			// A quantity of 1 uses the base key, and any other value, including 0, appends "_P".
			// E.g. key "X" with 3 looks up "X_P" and formats {0} as 3.
			return GetStringWithParameters(MessageKeyBase + (Qty == 1 ? "" : "_P"), new object[] { Qty }, Translate);
		}

		public static string GetPluralStringWithParameter(string MessageKeyBase, int Qty, object Param, bool Translate = false) {
			object[] P = null;
			if (Param != null)
				P = new object[] { Param };
			// Here only Param fills {0}, and Qty just selects the key.
			return GetStringWithParameters(MessageKeyBase + (Qty == 1 ? "" : "_P"), P, Translate);
		}

		public static string GetPluralOrZeroString(string MessageKeyBase, int Qty, bool Translate = false) {
			if (Qty == 0)
				return GetString(MessageKeyBase + "_Z", Translate);
			return GetPluralString(MessageKeyBase, Qty, Translate);
		}

		public static FontFamily GetFontFamily() {
			FontFamily UIFontFamily = Application.Current.TryFindResource("S.FontFamily") as FontFamily;         //  Easily change font for all languages
			return UIFontFamily;
		}

		public static Typeface GetTypeface() {
			return new Typeface(GetFontFamily(), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
		}

		public static double GetFontSize() {
			double UIFontSize = (double) Application.Current.TryFindResource("S.FontSize");

			return UIFontSize;
		}

		public static List<LanguageObject> LoadLanguages() {
			List<LanguageObject> ret = null;
			return ret;
		}
	}

	public class LanguageObject : PropertyChangedBase {
		public string Language { get; set; }
		public string Locale { get; set; }

		double _FontSize;

		public double FontSize {
			// A font size of 0 or less counts as unset and falls back to the S.FontSize resource.
			get => _FontSize > 0 ? _FontSize : UILocalization.GetFontSize();
			set {
				_FontSize = value;
			}
		}

		FontFamily _FontFamily;
		public FontFamily FontFamily {
			get => _FontFamily != null ? _FontFamily : UILocalization.GetFontFamily();
			set {
				_FontFamily = value;
			}
		}

		bool _IsCurrent;
		public bool IsCurrent { get => _IsCurrent;
			set {
				_IsCurrent = value;
				// Only IsCurrent raises change notification.
				OnPropertyChanged("IsCurrent");
			}
		}

	}
}

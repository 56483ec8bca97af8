using System;
using System.IO;
using System.Windows;
using System.Windows.Resources;
using System.Collections.ObjectModel;

using log4net;

namespace Bridelor {
	/// <summary>
	/// Represents a collection of protocol templates (a "category").
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{Name}")]
	public class TemplateCategory {
		/// <summary>
		/// Is this collection the uber-collection of all templates?
		/// </summary>
		public bool IsAllTemplates;

		/// <summary>
		/// Display name of this collection.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Absolute path to the folder containing the templates in this collection.
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Create a category of templates.
		/// </summary>
		/// <param name="FolderPath">The absolute path to the folder that contains them.</param>
		/// <param name="IsAllTemplates">If true, this category contains all of the templates in the loaded category.</param>
		public TemplateCategory(string FolderPath, bool IsAllTemplates = false) {
			this.IsAllTemplates = IsAllTemplates;
			Path = FolderPath;

			// Only the first category created holds every template, and its name comes from the
			// translated strings instead of the folder name.
			if (IsAllTemplates) {
				Name = UILocalization.GetString("S.Main.AllTemplates");
			} else {
				Name = System.IO.Path.GetFileNameWithoutExtension(FolderPath);
			}
		}

		public ObservableCollection<Template> Templates = new ObservableCollection<Template>();
	}

	/// <summary>
	/// Represents a protocol template.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{Label} {Path}")]
	public class Template {
		/// <summary>
		/// Absolute path to the template on disk.
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// The template's actual file name (without extension).
		/// </summary>
		public string BaseName { get; set; }

		/// <summary>
		/// The category this template's file is in.
		/// </summary>
		/// <remarks>
		/// This should not be null for anything used by a UI panel or dialog.
		/// Templates in "all templates" collections have this null since they can have a variety of categories.
		/// </remarks>
		public string CategoryName { get; set; }

		/// <summary>
		/// Display name combining category and template file name.
		/// </summary>
		public string CategoryAndName {
			// Templates in the all-templates collection from subfolders carry their category name,
			// so they show as "Category – Name". Top-level templates show just the file name.
			get => (CategoryName != null ? CategoryName + " – " : "") + BaseName;
		}

		/// <summary>
		/// Display name of the template (which may be different from its file name).
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// User-selected description of the template.
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Create a protocol template.
		/// </summary>
		/// <param name="FilePath">The absolute path to the .pddt file on disk.</param>
		/// <param name="CheckedProtocol">The <see cref="Protocol"/> that the caller got from <see cref="Protocol"/>.<see cref="Protocol.CheckForValidProtocol(string)"/>.</param>
		/// <param name="Category">The optional <see cref="TemplateCategory"/> containing this template.</param>
		public Template(string FilePath, Protocol CheckedProtocol, TemplateCategory Category = null) {
			Path = FilePath;
			BaseName = System.IO.Path.GetFileNameWithoutExtension(FilePath);
			CategoryName = Category?.Name;
			Label = CheckedProtocol.Label;
			Description = CheckedProtocol.Description;
		}
	}

	/// <summary>
	/// Contains and manages all protocol templates.
	/// </summary>
	public static class Templates {
		static ILog logger = log4net.LogManager.GetLogger("Debug");

		/// <summary>
		/// .pddt is actually the canonical Bridelor extension, but at the time of this writing production templates use .tddt.
		/// .hpddt is old Dispenser.
		/// </summary>
		public static string[] AllTemplateSuffixes = new string[] { ".hpddt", ".tddt", ".pddt" };

		private const string TEMPLATE_SUBFOLDER = @"\templates\";

		/// <summary>
		/// List of all template collections.
		/// </summary>
		public static ObservableCollection<TemplateCategory> TemplateCategories = new ObservableCollection<TemplateCategory>();

		/// <summary>
		/// True if any templates were found.
		/// </summary>
		public static bool HaveTemplates {
			get {
				return (AllTemplates != null) && (AllTemplates.Templates.Count > 0);
			}
		}

		/// <summary>
		/// Find all of the templates.
		/// </summary>
		public static void Initialize() {
			// The folder is found from the working directory, which matches the program's folder
			// only when the program is started from there.
			string baseFolder = System.Environment.CurrentDirectory + TEMPLATE_SUBFOLDER;

			// Templates folder should be in the same folder as the .exe
			if(!Directory.Exists(baseFolder)) {
				return;
			}

			// Templates in the top-level folder first
			_FindTemplates(baseFolder);

			// Templates in each subfolder
			string[] folders = Directory.GetDirectories(baseFolder);
			foreach(string folder in folders) {
				_FindTemplates(folder);
			}

			// Clean up categories that are empty
			for(int i = TemplateCategories.Count - 1; i > 0; i--) {
				if(TemplateCategories[i].Templates.Count < 1) {
					TemplateCategories.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Collection of all templates that were found.
		/// </summary>
		public static TemplateCategory AllTemplates = null;

		/// <summary>
		/// Helper to take all of the .tddt templates found in a folder and save them as <see cref="Template"/> objects.
		/// </summary>
		/// <param name="folder"></param>
		private static void _FindTemplates(string folder) {
			bool isFirst = (AllTemplates == null);

			var category = new TemplateCategory(folder, isFirst);
			TemplateCategories.Add(category);

			if(isFirst) {
				AllTemplates = category;
			}

			// Only ".tddt" files are searched here, whatever is listed in AllTemplateSuffixes.
			// Files that fail CheckForValidProtocol are skipped without a message.
			string[] templateFilePaths = Directory.GetFiles(folder, "*.tddt");
			foreach(string templateFilePath in templateFilePaths) {
				Protocol protocol = Protocol.CheckForValidProtocol(templateFilePath);
				if(protocol != null) {
					// Subfolder templates are added twice: once to their own category without a
					// category name, and once to AllTemplates with the category name. Top-level
					// templates go only into AllTemplates.
					if(!isFirst)
						category.Templates.Add(new Template(templateFilePath, protocol, null));
					AllTemplates.Templates.Add(new Template(templateFilePath, protocol, isFirst ? null : category));
				}
			}
		}
	}
}

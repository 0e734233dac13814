using LE.Model;
using LE.Model.EventHandling;
using LE.Model.Fixtures;
using LE2.Model.Grid;
using LE2.View;
using LE2.View.Console;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace LE.View
{
    /// <summary>
    /// Kind of data passed to import(); each value selects one import routine. Patch import has
    /// separate replace, add and add-new modes.
    /// </summary>
    public enum EImportType
    {
        grids,
        patchReplace,
        patchAdd,
        patchAddNew,
        artnet,
        sacn,
        kinetV1,
        kinetV2,
        colorpalette,
        media,
        sliders,
        oscin,
        oscout,
    };
    /// <summary>
    /// How the application starts when RunAtStartup is enabled; read and written through the
    /// RunAtStartupMode property.
    /// </summary>
    public enum ERunAtStartupMode
    {
        normal,
        minimized,
        locked
    }
    /// <summary>
    /// Vue principale de l'appli LE.
    /// </summary>
    public interface IMainView
    {
        /// <summary>
        /// Sink for the info, warning and error reports raised by the view.
        /// </summary>
        ApplicationEventHandler EventHandler { get; }

        /// <summary>
        /// Top-level WPF window of the application.
        /// </summary>
        Window MainWindow { get; }

        /// <summary>
        /// Settable, so the active keyboard handler can be swapped at run time.
        /// </summary>
        KeyboardHandler KeyboardHandler { get; set; }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si Jalromex doit se lancer au démarrage de l'ordinateur.
        /// </summary>
        bool RunAtStartup
        {
            get; set;
        }

        /// <summary>
        /// Obtient ou définit la façon dont Jalromex doit se lancer au démarrage de l'ordinateur.
        /// </summary>
        ERunAtStartupMode RunAtStartupMode
        {
            get; set;
        }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si on doit procéder à un backup du projet courant lorsqu'il est sauvegardé.
        /// </summary>
        bool SaveBackups
        {
            // When true, save() also writes a backup of the current project into BackupsDir.
            get; set;
        }

        /// <summary>
        /// Obtient ou définit le dossier ou est sauvegardé les backups de projets.
        /// </summary>
        string BackupsDir
        {
            get; set;
        }

        /// <summary>
        /// Entry point for global shortcuts. The keys may match shortcuts bound to the registered
        /// UICommands.
        /// </summary>
        void handleShortcutKey(ModifierKeys modifiers, Key key);

        /// <summary>
        /// Sauvegarde le projet courant.
        /// </summary>
        void save();

        /// <summary>
        /// Charge le projet spécifié.
        /// </summary>
        /// <param name="path">Chemin du projet à charger.</param>
        void load(String path);

        /// <summary>
        /// Quitte.
        /// </summary>
        void quit();

        /// <summary>
        /// Vérifie s'il y a une mise à jour disponible.
        /// </summary>
        void checkForUpdate();

        /// <summary>
        /// lance l'import d'une grille.
        /// </summary>
        /// <param name="importType">Le type d'import à réaliser</param>

        void import(EImportType importType);

        /// <summary>
        /// Modifie le flag IsProjectModified du MainModel.
        /// </summary>
        void forceIsProjectModified();

        /// <summary>
        /// Ouvre un navigateur web pour l'URL spécifiée
        /// </summary>
        /// <param name="url">L'URL à charger et afficher</param>
        void openWebLink(String url);

        /// <summary>
        /// Ouvre le navigateur pour l'achat de licence
        /// </summary>
        void openBuyLicense();

        /// <summary>
        /// Affiche la fenêtre de gestion de licence
        /// </summary>
        void showLicenseWindow();

        /// <summary>
        /// Getter only: the list cannot be replaced through this interface, but its contents can be
        /// changed.
        /// </summary>
        List<String> RecentProjects { get; }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si on peut vérifier une mise à jour au startup.
        /// </summary>
        bool AutoCheckForUpdate
        {
            get; set;
        }
        /// <summary>
        /// Obtient ou définit le titre de l'application.
        /// </summary>
        String Title { get; set; }

        /// <summary>
        /// Shows the given formula in the formula index.
        /// </summary>
        void showFormulaIndex(BaseFormula formula);


        /// <summary>
        /// Expands or collapses the formula editor.
        /// </summary>
        void setFormulaEditorExpanded(bool isExpanded);

        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre de gestion du Patch est visible.
        /// </summary>
        bool PatchFormVisible { get; set; }
        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre de gestion des fixtures est visible.
        /// </summary>
        bool FixtureFormVisible { get; set; }
        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre de configuration est visible.
        /// </summary>
        bool ConfigFormVisible { get; set; }
        /// <summary>
        /// Obtient ou définit une valeur indiquant si la médiathèque est visible.
        /// </summary>
        bool MediaLibraryVisible { get; set; }
        /// <summary>
        /// Obtient ou définit une valeur indiquant si la palette de couleur est visible.
        /// </summary>
        bool ColorPaletteVisible { get; set; }
        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre des notes de grille est visible.
        /// </summary>
        bool GridNoteVisible { get; set; }

        /// <summary>
        /// Gives callers the licence manager without letting them replace it.
        /// </summary>
        LE2.Model.Licence.LicenceManager LicenceManager { get; }

        /// <summary>
        /// Démarre la création d'un nouveau template de fixture
        /// </summary>
        void createNewFixtureTemplate();

        /// <summary>
        /// Démarre l'édition du template de fixture pour les fixtures correspondant à la description donnée
        /// </summary>
        /// <param name="desc">La description des fixtures dont le template doit être édité</param>
        void editFixtureTemplate(FixtureTemplateDescriptor desc);

        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre des status de formules est visible.
        /// </summary>
        bool FormulaStatusFormVisible { get; set; }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si la fenêtre de vue d'ensemble des grilles est visible.
        /// </summary>
        bool GridOverviewFormVisible { get; set; }
        /// <summary>
        /// Obtient la liste d'action utilisateur global. ces UICommands sont accessibles via la barre de menu, et peuvent être associés à des raccourcis.
        /// </summary>
        List<UICommand> UICommands { get; }

        /// <summary>
        /// Enregistre un UICommand dont l'action est globale.
        /// </summary>
        /// <param name="command">le command à enregistrer</param>
        void registerUICommand(UICommand command);

        /// <summary>
        /// Dé-enregistre un ensemble de UICommands dont le propriétaire est l'identifiant spécifié.
        /// </summary>
        /// <param name="ownerID">l'identifiant du propriétaire des commands à dé-enregistrer</param>
        void unregisterUICommand(string ownerID);

        /// <summary>
        /// Obtient ou définit la grille visuelle actuellement affichée
        /// </summary>
        GridSimulation VisibleSimulation { get; set; }

        /// <summary>
        /// View model for the console; getter only, so the instance is fixed by the implementation.
        /// </summary>
        ConsoleViewModel ConsoleViewModel { get; }
    }
}

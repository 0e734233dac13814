using LE.Model;
using System;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace LE2.Model.Media
{
    /// <summary>
    /// Représente le type d'une source de média
    /// </summary>
    public enum MediaSourceType
    {
        /// <summary>
        /// Only video has a duration; DurationMs and PositionMs report -1 for the other types.
        /// </summary>
        image,
        video,
        /// <summary>
        /// Live sources may report a recoverable error through IsErrorRecoverable while waiting for
        /// reconnection. CanConfigue applies to them.
        /// </summary>
        live,
        spout,
        ndi,
        grid
    }

    /// <summary>
    /// Refines the type. Capture and the two stream kinds go with live sources, while file, gif and
    /// screenCapture go with video, following the grouping below.
    /// </summary>
    public enum MediaSourceSubType
    {
        // live
        capture,
        streamMJPEG,
        streamJPEG,
        // video 
        file,
        gif,
        screenCapture
    }

    /// <summary>
    /// Both handlers receive the source that changed, so one handler can serve several sources.
    /// </summary>
    public delegate void MediaSourceThumbnailChangeHandler(MediaSource source);
    public delegate void MediaSourceDimensionsChangeHandler(MediaSource source);

    /// <summary>
    /// Représente une source de média
    /// </summary>
    public interface MediaSource : IDisposable
    {
        /// <summary>
        /// Obtient le nom de la source de média
        /// </summary>
        String Name { get; }
        /// <summary>
        /// Obtient le chemin pour la source de média.
        /// </summary>
        String FilePath { get; }
        /// <summary>
        /// Obtient le type de ce média
        /// </summary>
        MediaSourceType Type { get; }
        /// <summary>
        /// Obtien le sous-type de ce média.
        /// </summary>
        MediaSourceSubType SubType { get; }
 
        /// <summary>
        /// Obtient le status de ce media source
        /// </summary>
        SubsystemStatus Status { get; }

        /// <summary>
        /// Obtient une valeur indiquant si l'erreur de ce média source est recouvrable. Ajoute ain de pouvoir attendre la reconnexion de la source
        /// </summary>
        bool IsErrorRecoverable { get; }

        /// <summary>
        /// Obtient le thumbnail de ce média
        /// </summary>
        BitmapSource Thumbnail { get;}

        /// <summary>
        /// Obtient la dimention de ce média (image et vidéos)
        /// </summary>
        System.Drawing.Size Dimensions { get; }

        /// <summary>
        /// Obtient la durée totale en millisecondes de ce média si vidéo. -1 sinon
        /// </summary>
        int DurationMs { get; }

        /// <summary>
        /// Obtient une valeur indiquant si c'est un live media source et s'il peut être configuré
        /// </summary>
        bool CanConfigue { get; }


        /// <summary>
        /// Affiche la fenêtre de configuration du périphérique source de ce média (caméra , cap d'écran, etc.). Attention on appelle cette fenêtre ecar elle ne provient pas de Jalromex
        /// </summary>
        void configure();

        
        /// <summary>
        /// Obtient ou définit le taux de lecture (1 = 100% normal = 30fps en général, 0.5 = 50% = la moitié plus lent, etc.) 
        /// </summary>
        Double PlayRate { get; set; }

        /// <summary>
        /// Obtient la position de lecture en millisecondes. -1 sinon
        /// </summary>
        int PositionMs { get; }

        /// <summary>
        /// Démarre la lecture de ce média si possible.
        /// </summary>
        void play();

        /// <summary>
        /// Redémarre la lecture de ce media si possible.
        /// </summary>
        void restart();

        /// <summary>
        /// arrête la lecture de ce média (fait un "pause")
        /// </summary>
        void stop();

        /// <summary>
        /// Obtient une valeur indiquant si ce media est lecture.
        /// </summary>
        bool IsPlaying { get; }

        /// <summary>
        /// Définit un limiteur de nb de frames de lecture pour ce média
        /// </summary>
        void setFrameRateLimiter(FrameRateLimiter limiter);

        /// <summary>
        /// Obtient le flux de sortie de ce média
        /// </summary>
        BitmapData Output
        {
            get;
        }

        /// <summary>
        /// Notifié lorsque le thumbnail de ce média change
        /// </summary>
        event MediaSourceThumbnailChangeHandler ThumbnailChange;

        /// <summary>
        /// Notifié lorsque les dimensions du media changent
        /// </summary>
        event MediaSourceDimensionsChangeHandler DimensionsChange;
    }


    /// <summary>
    /// Receives DirectShow event codes. Error codes go to a separate method so they can be handled
    /// apart from normal ones.
    /// </summary>
    public interface DXEventHandler
    {
        void handleDXEvent(DirectShowLib.EventCode ec);

        void handleDXErrorEvent(DirectShowLib.EventCode ec);
    }

    /// <summary>
    /// Limiteur de nb de frames par seconde pour les medias animés (vidéos ou gif)
    /// </summary>
    public interface FrameRateLimiter
    {
        /// <summary>
        /// Obtient le nb max de framepar seconde.
        /// </summary>
        int MaxFrameRate { get; }
    }
}

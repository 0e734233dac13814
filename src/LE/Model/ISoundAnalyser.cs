using System;

namespace LE.Model
{
    /// <summary>
    /// Callback receiving whether the source is live.
    /// </summary>
    public delegate void LiveChangeDelegate(bool isLive);

    /// <summary>
    /// Contract for one audio-analysis device. The band-based members (getAmplitude, getBeat,
    /// getFrequencies, StarBand) refer to the bands counted by NbBands, whose span lies between
    /// LowerFrequencyHz and UpperFrequencyHz. FrequencyRangeChanged reports changes to that span.
    /// Each level (Low, Mid, Hi, RMS) has an average counterpart with the Avg suffix. Volumes are
    /// in decibels. VolumeDB is the settable value, AutoGainVolumeDB the automatic-gain value used
    /// when AutoGain is on, and ComputedVolumeDB the resulting figure. UserIndex is settable and
    /// raises UserIndexChange, while DeviceIndex is read-only.
    /// </summary>
    public interface ISoundAnalyser
    {
        /// <summary>
        /// Obtient le nom du périphérique.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Notifié lorsque l'index de l'utilisateur change.
        /// </summary>
        event Constants.UserIndexChangeHandler UserIndexChange;

        /// <summary>
        /// Obtient l'index du périphérique audio.
        /// </summary>
        int DeviceIndex { get; }

        /// <summary>
        /// Obtient ou définit l'index des données associées à cet analyseur.
        /// </summary>
        int UserIndex { get; set; }

        /// <summary>
        /// Obtient le nombre de bandes prises en compte par cet analyseur.
        /// </summary>
        int NbBands { get; }

        /// <summary>
        /// Notifié lorsque la plage de fréquence de l'analyseur change.
        /// </summary>
        event EventHandler FrequencyRangeChanged;

        /// <summary>
        /// Obtient ou définit la plus basse fréquence de l'analyseur en Hz.
        /// </summary>
        int LowerFrequencyHz { get; set; }

        /// <summary>
        /// Obtient ou définit la plus haute fréquence de l'analyseur en Hz.
        /// </summary>
        int UpperFrequencyHz { get; set; }
        
        /// <summary>
        /// Obtient une valeur indiquant si cet analyseur est en cours d'exécution.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si cet analyseur est activé.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Obtient une valeur indiquant si une carte son est détecté ou non.
        /// </summary>
        bool IsSoundCardDetected { get; }

        /// <summary>
        /// Obtient ou définit un volume de sortie en dB.
        /// </summary>
        double VolumeDB { get; set; }

        /// <summary>
        /// Obtient ou définit une valeur indiquant si la gestion automatique du gain est active.
        /// </summary>
        bool AutoGain { get; set; }

        /// <summary>
        /// Obtient le volume automatique du gain en dB.
        /// </summary>
        double AutoGainVolumeDB { get; }

        /// <summary>
        /// Obtient le volume calculé en DB.
        /// </summary>
        double ComputedVolumeDB { get; }

        /// <summary>
        /// Retourne l'amplitude pour la bande spécifiée.
        /// </summary>
        /// <param name="band">la bande pour laquelle on cherche l'amplitude</param>
        /// <param name="avg">l'amplitude moyenne</param>
        /// <returns>retourne l'amplitude pour la bande spécifiée.</returns>
        double getAmplitude(int band, out double avg);

        /// <summary>
        /// Retourne la value de seuil de détéction d'un beat.
        /// </summary>
        /// <param name="band">la bande pour laquelle on cherche le "beat".</param>
        double getBeat(int band);


        /// <summary>
        /// Retourne la plage de fréquencies correspondant à une bande
        /// </summary>
        /// <param name="band">La bande pour laquelle on cherche la plage de fréquencies</param>
        /// <param name="f1">Première fréquence de la plage pour la bande spécifiée</param>
        /// <param name="f2">Dernière fréquece de la plage pour la bande spécifiée</param>
        void getFrequencies(int band, out double f1, out double f2);
    


        /// <summary>
        /// Obtient le niveau des basses fréquences.
        /// </summary>
        double Low { get; }
        /// <summary>
        /// Obtient la moyenne du niveau des basses fréquences.
        /// </summary>
        double LowAvg { get; }

        /// <summary>
        /// Obtient le niveau des fréquences médiums.
        /// </summary>
        double Mid { get; }
        /// <summary>
        /// Obtient la moyenne du niveau des fréquences médiums.
        /// </summary>
        double MidAvg { get; }

        /// <summary>
        /// Obtient le niveau des hautes fréquences.
        /// </summary>
        double Hi { get; }
        /// <summary>
        /// Obtient la moyenne du niveau des hautes fréquences.
        /// </summary>
        double HiAvg { get; }

        /// <summary>
        /// Obtient le niveau moyen RMS des fréquences.
        /// </summary>
        double RMS { get; }
        /// <summary>
        /// Obtient la moyenne du niveau moyen RMS des fréquences.
        /// </summary>
        double RMSAvg { get; }

        /// <summary>
        /// Obtient le pic StarBand, qui est le pic le plus élevé parmi toutes les bandes.
        /// </summary>
        int StarBand { get; }

        /// <summary>
        /// StateChange and Status describe the analyser's subsystem state, which is separate from
        /// the IsRunning and IsEnabled flags.
        /// </summary>
        event Constants.SoundAnalyserStateChangeHandler StateChange;
        SubsystemStatus Status { get; }
    }
}

using LE.Model.DmxDevice;
using LE2.Model;
using LE2.Model.ACN;
using LE2.Model.Artnet;
using LE2.Model.KiNet;

namespace LE.Model
{
    /// <summary>The DMX outputs and inputs: Art-Net, sACN, KiNet v1 and v2, USB-DMX, the network adapters and the DMX input buffer.</summary>
    public partial interface IConsole
    {
        ArtnetManager ArtnetManager { get; }
        ACNServer ACNServer { get; }
        KiNetV1Server KiNetV1Server { get; }
        /// <summary>
        /// This is the KiNet v2 server, though its type name carries no version.
        /// </summary>
        KiNetServer KiNetV2Server { get; }
        /// <summary>
        /// USB output is a separate writer from the network protocols above.
        /// </summary>
        AutoEnttecDmxWriter UsbDmxWriter { get; }
        NetworkAdapterManager NetworkAdapterManager { get; }
        /// <summary>The DMX received over Art-Net and sACN (16 universes), read by dmxin().</summary>
        DMXUniversesBuffer DMXInputBuffer { get; }
    }
}

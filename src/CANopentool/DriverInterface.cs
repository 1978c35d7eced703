using System;
using System.Linq;
using System.Windows.Forms;

namespace CANopentool
{
    /// <summary>
    /// Default interface for USB-CAN cards to the GUI tool.
    /// </summary>
    public interface CanDriverInterface
    {
        /// <summary>
        /// Initialization of Can-Driver
        /// </summary>
        /// <param name="Baudrate">Indicates the desired Canbus Baudrate</param>
        /// <param name="net">Indicates on wich Network port it should be initialized</param>
        /// <returns>True if successfully initialized, false otherwise</returns>
        bool Init(int Baudrate, uint net);

        /// <summary>
        /// Close the Interface
        /// </summary>
        /// <returns>True if close was successful, false otherwise</returns>
        bool Close();

        /// <summary>
        /// Send a CAN-Frame
        /// </summary>
        /// <param name="msg">message to send</param>
        /// <returns>True if send was successful, false otherwise</returns>
        bool SendMessage(StdCanMessage msg);

        /// <summary>
        /// Get a message from the CAN-bus
        /// </summary>
        /// <param name="msg">Pointer to where the received message should be written to</param>
        /// <param name="timeout">Timeout in ms</param>
        /// <returns>True if received successful, false otherwise</returns>
        bool GetMessage(out StdCanMessage msg, uint timeout);

        /// <summary>
        /// Performs a reset on the driver it self
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Delegate for updateprogress
    /// </summary>
    /// <param name="progress">Value indicating the progress</param>
    public delegate void UpdateProgress(uint progress);

    /// <summary>
    /// Delegate if firmware upgrade was finished
    /// </summary>
    public delegate void FirmwareUpgradeFinished();
}

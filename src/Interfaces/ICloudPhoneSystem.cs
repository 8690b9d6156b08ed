/*
 * Defines what each phone backend offers its host: connect, subscribe, ring out and dispose, plus
 * callbacks for connection, error and call notification.
 */
using System.Windows.Forms;
using Entities.CallCenter.Classes;

namespace CloudPhoneSystems.Interfaces
{
    public delegate void ConnectDelegate();
    public delegate void ErrorDelegate();
    public delegate void NotifyDelegate(CallData callData);

    public interface ICloudPhoneSystem
    {
        Control Parent { get; set; }
        ConnectDelegate OnConnect { get; set; }
        ErrorDelegate OnError { get; set; }
        NotifyDelegate OnNotify { get; set; }
        bool Connected { get; }
        /// <summary>
        /// None of the three classes here reads extension, and only RingCentralAPI acts on
        /// testConnection.
        /// </summary>
        void Connect(string login, string password, string extension, string directNumber, bool testConnection);
        void Subscribe();
        void RingOut(string phoneNumber);
        void Dispose();
    }
}

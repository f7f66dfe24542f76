using System.ComponentModel;
using System.Xml.Serialization;
using DravaZo.Integrations;

namespace DravaZo;

[Serializable]
public class MLLPConnectionSetting: IConnectionSetting
{
    private char[] frameStart = new char[1] { '\u000b' };
    private char[] frameEnd = new char[2] { '\u001c', '\r' };

    public MLLPConnectionSetting()
    {
        LoadApplicationAccept = true;
        LoadApplicationError = true;
        LoadApplicationReject = true;
    }
    public string Name { get; set; }
    [AiExample("127.0.0.1")]
    public string Server { get; set; }
    [AiRange(1, 65535)]
    public int Port { get; set; }

    [AiIgnore]
    public char[] FrameStart { get { return frameStart; } set { frameStart = value; } }
    [AiIgnore]
    [DefaultValue(new char[2] { '\u001c', '\r' })]
    public char[] FrameEnd { get { return frameEnd; } set { frameEnd = value; } }
    public string Details => Server + ":" + Port;
    public string ConnectionTypeName => "MLLP";
    public string Encoding { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [DefaultValue(true)]public bool LoadApplicationAccept { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [DefaultValue(true)]public bool LoadApplicationError { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [DefaultValue(true)]public bool LoadApplicationReject { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [AiIgnore]
    public bool ReturnApplicationAccept { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [AiIgnore]
    public bool ReturnApplicationError { get; set; }
    /// <summary>
    /// Affects the listener only
    /// </summary>
    [AiIgnore]
    public bool ReturnApplicationReject { get; set; }
    /// <summary>
    /// Affects the listener only.
    /// If set when a message will strip the text out of the incomming message up to \r and put it in here.
    /// </summary>
    [AiIgnore]
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Affects the listener only.
    /// If set when a message will strip the text out of the incomming message up to \r and put it in here.
    /// </summary>
    [AiIgnore]
    public string RejectMessage { get; set; }
    [Obsolete]
    public ConnectionDirection ConnectionDirection { get; set; }
}

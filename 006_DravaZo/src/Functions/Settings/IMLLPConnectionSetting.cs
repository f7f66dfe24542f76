/*
 * MLLP connection details: server, port, frame start and end characters, and text encoding.
 */
using System.Text;

namespace DravaZo.Functions.Settings;

public interface IMLLPConnectionSetting
{
    string Server { get; set; }

    int Port { get; set; }

    char[] FrameEnd { get; set; }

    char[] FrameStart { get; set; }

    Encoding MessageEncoding { get; set; }
}

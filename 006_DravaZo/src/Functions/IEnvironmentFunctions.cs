/*
 * Abstracts the host environment. It shows message boxes, invokes callbacks and reports whether
 * WPF is running. It also exposes data paths, loads certificates by thumbprint and returns index
 * HTML.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions;

public interface IEnvironmentFunctions
{
    MyMessageBoxResult MessageBoxShow(string messageBoxText, string caption, MyMessageBoxButton button, MyMessageBoxImage image);
    void Invoke(Action callback);
    bool IsRunningInWPF();
    string ProgramDataPath { get; set; }
    string LocalApplicationDataPath { get; set; }
    string ApplicationDataPath { get; set; }
    bool IsStandAlone { get; set; }

    X509Certificate2 GetCertificateFromCertificateStore(string certificateThumbPrint );

    string GetIndexHtml();
}

/*
 * Builds the fixed server folder layout under a documents root from named constants, with each
 * helper building on the one before it through Path.Combine.
 */
using System.IO;

namespace TorveRia.Web;

/// <summary>
/// The on-disk layout below a documents root:
/// <c>&lt;docsPath&gt;/Server/{Certificates,Data}</c>, the QR-code database in the data
/// folder, and <c>&lt;docsPath&gt;/Projects</c>.
/// </summary>
public static class ServerPaths
{
    public const string ServerFolderName = "Server";
    public const string CertificatesFolderName = "Certificates";
    public const string DataFolderName = "Data";
    public const string QrCodesDatabaseName = "qrcodes.db";
    public const string ProjectsFolderName = "Projects";

    public static string GetServerRoot(string docsPath) => Path.Combine(docsPath, ServerFolderName);

    public static string GetCertificatesFolder(string docsPath) => Path.Combine(GetServerRoot(docsPath), CertificatesFolderName);

    public static string GetDataFolder(string docsPath) => Path.Combine(GetServerRoot(docsPath), DataFolderName);

    /// <summary>
    /// For example, a docsPath of D:\Docs gives D:\Docs\Server\Data\qrcodes.db on Windows.
    /// </summary>
    public static string GetQrCodesDatabasePath(string docsPath) => Path.Combine(GetDataFolder(docsPath), QrCodesDatabaseName);

    /// <summary>
    /// The projects folder sits beside the server folder, not inside it.
    /// </summary>
    public static string GetProjectsFolder(string docsPath) => Path.Combine(docsPath, ProjectsFolderName);
}

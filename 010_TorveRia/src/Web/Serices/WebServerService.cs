/*
 * Runs an HTTPS web host whose TLS certificates come from a locally created root authority.
 * WebServerService.Start checks the licence entitlements and that the root certificate is already
 * in a trusted store. It then loads the root through RootCAHelper, wraps it in a LeafCertProvider
 * and builds a Kestrel host on port 80 and the configured HTTPS port. The provider re-reads the
 * local addresses at most every five seconds and asks LeafCertFactory for a leaf certificate
 * matching them, so Kestrel's certificate selector follows address changes without a restart.
 * Start and Stop swap the host field and raise StateChanged, and a start that fails later clears
 * the host and records LastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NLog;
using Prism.Ioc;

namespace TorveRia.Web.Serices;

public class WebServerService : IWebServerService
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Non-null from the moment Start builds the host until Stop or a failed start clears it.
    /// IsRunning reads this field, so a host that is still starting already counts as running.
    /// </summary>
    private IHost? _host;
    private DateTime? _startTime;
    private readonly ISettingsService _settings;

    /// <summary>
    /// Resolved on the first licence check and kept once found, so OnEntitlementsChanged is
    /// subscribed only once. A failed or null resolve leaves the field null, and the next check
    /// tries again.
    /// </summary>
    private IRuntimeEntitlements? _entitlements;
    /// <summary>
    /// Remembers that a start was wanted, so an entitlement change can retry a start the licence
    /// blocked. Stop and an untrusted root clear it.
    /// </summary>
    private bool _startRequested;

    public WebServerService(ISettingsService settings)
    {
        _settings = settings;
    }

    public bool IsLicensed
    {
        get
        {
            var e = ResolveEntitlements();
            // A missing entitlements service, or one that throws, counts as allowed. The server is
            // blocked only when the service answers false.
            if (e == null) return true;
            try
            {
                return e.IsWebServerAllowed();
            }
            catch
            {
                return true;
            }
        }
    }

    public event EventHandler? StateChanged;
    public string? LastError { get; private set; }
    public bool CertificateRequired { get; private set; }

    public int Port
    {
        // Read when Start builds the host, so a new value takes effect only on the next start.
        get => _settings.WebServerPort;
        set => _settings.WebServerPort = value;
    }

    public bool IsRunning => _host != null;

    public DateTime? StartTime => _startTime;

        public void Start()
    {
        // With a host already present a second Start does nothing, which also keeps
        // OnEntitlementsChanged from building a second host.
        if (_host != null) return;

        // Set before the licence check so a blocked start stays requested, and
        // OnEntitlementsChanged calls Start again once the licence allows it.
        _startRequested = true;

        LastError = null;
        CertificateRequired = false;

        // A licence block returns without raising StateChanged and leaves LastError null.
        if (!IsLicensed)
        {
            Log.Info("Web server: not started - licence tier does not allow it");
            return;
        }

        // Unlike the licence case, the request is dropped here. CertificateRequired lets callers
        // see that the root must be trusted before Start is called again.
        if (!RootCAHelper.IsTrusted(_settings.PathProgrammDocs))
        {
            Log.Info("Web server: not started - root certificate is not trusted yet");
            _startRequested = false;
            CertificateRequired = true;
            RaiseStateChanged();
            return;
        }

        // Exceptions from loading or installing the root propagate out of Start with _host still
        // null.
        var rootCert = RootCAHelper.GetOrCreate(_settings.PathProgrammDocs);
        var leafProvider = new LeafCertProvider(
            rootCert,
            _settings.PathProgrammDocs);
        // The first leaf becomes the default certificate. The selector below asks the provider
        // again on each handshake, so a new address set gets a matching certificate.
        var leafCert = leafProvider.Current;

        _host = Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new DryIoc.Microsoft.DependencyInjection.DryIocServiceProviderFactory())
            .ConfigureServices(services => services.AddControllers())
            .ConfigureLogging(logging =>
            {
                // Default providers are removed, and console output is added only when a WPF
                // Application exists. The filters below keep the listed framework categories to
                // warnings and above.
                logging.ClearProviders();
                if (System.Windows.Application.Current != null)
                    logging.AddConsole();
                logging
                    .AddFilter("Microsoft.AspNetCore.SignalR", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Http.Connections", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Components.Server.Circuits", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Components.Server.BlazorPack", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Routing", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Mvc", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Cors", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.Authentication", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.StaticFiles", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("System.Net.Http.HttpClient", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.Hosting.Lifetime", Microsoft.Extensions.Logging.LogLevel.Warning)
                    .AddFilter("Microsoft.AspNetCore.DataProtection", Microsoft.Extensions.Logging.LogLevel.Warning);
            })
            .ConfigureWebHostDefaults(web =>
            {
                web
                    .ConfigureKestrel(opt =>
                    {
                        // Plain HTTP is bound on port 80 of every interface, next to HTTPS on the
                        // configured port.
                        opt.ListenAnyIP(80);
                        opt.ListenAnyIP(Port, listen =>
                        {
                            listen.UseHttps(https =>
                            {
                                https.ServerCertificate = leafCert;
                                https.ServerCertificateSelector =
                                    (_, _) => leafProvider.Current;
                            });
                        });
                    })
                    .UseUrls($"https://0.0.0.0:{Port};http://0.0.0.0:80")
                    .UseStartup<WebStartup>();
            })
            .Build();

        // Captured so the continuation can tell whether the host it watches is still the current
        // one.
        var starting = _host;
        // StartAsync is not awaited, so Start returns at once and reports running. A later fault
        // is handled in this continuation on a pool thread.
        starting.StartAsync().ContinueWith(t =>
        {
            if (!t.IsFaulted) return;

            // If Stop or a new Start replaced the host in the meantime, this stale failure must
            // not clear the newer state.
            if (!ReferenceEquals(_host, starting)) return;

            _host = null;
            _startTime = null;
            // GetBaseException unwraps the AggregateException, so LastError holds the underlying
            // message.
            LastError = (t.Exception?.GetBaseException() ?? t.Exception)?.Message;
            RaiseStateChanged();
        }, TaskScheduler.Default);

        _startTime = DateTime.UtcNow;
        RaiseStateChanged();
    }

    public void Stop()
    {
        // Cleared first so a later entitlement change does not restart a server that was stopped.
        _startRequested = false;
        if (_host == null) return;
        // The field is cleared and StateChanged raised before the host stops. IsRunning turns
        // false at once, while StopAsync runs in the background and is not observed.
        var h = _host;
        _host = null;
        _startTime = null;
        RaiseStateChanged();

        Task.Run(async () => await h.StopAsync());
    }

    /// <summary>
    /// Raised on whichever thread changed the state, including the pool thread of a failed start.
    /// </summary>
    private void RaiseStateChanged() =>
        StateChanged?.Invoke(this, EventArgs.Empty);

    private IRuntimeEntitlements? ResolveEntitlements()
    {
        if (_entitlements != null) return _entitlements;
        try
        {
            // A null container gives a null result, which is retried on the next call.
            _entitlements = Prism.Ioc.ContainerLocator.Container?.Resolve<IRuntimeEntitlements>();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Web server: failed to resolve IRuntimeEntitlements");
            return null;
        }
        if (_entitlements != null)
            _entitlements.Changed += OnEntitlementsChanged;
        return _entitlements;
    }

    private void OnEntitlementsChanged(object? sender, EventArgs e)
    {
        // Restarts only when a start is still requested, no host exists and the licence now allows
        // it.
        if (!_startRequested || _host != null) return;
        if (!IsLicensed) return;
        Start();
    }
}

/// <summary>
/// Keeps a self-signed root authority as a password-protected PFX plus a DER copy in the
/// certificates folder under docsPath.
/// </summary>
public static class RootCAHelper
{
    private const string RootCn = "CN=LightStream Dev Root CA";
    public const string PfxName = "root-ca.pfx";
    public const string PemName = "root-ca.cer";
    public const string PfxPwd = "<root-ca-pfx-password>";

    /// <summary>
    /// Returns false when the PFX is missing or unreadable. Otherwise it returns true only if the
    /// same thumbprint is in the current user's or the machine's Root store.
    /// </summary>
    public static bool IsTrusted(string docsPath)
    {
        try
        {
            var certPath = Path.Combine(ServerPaths.GetCertificatesFolder(docsPath), PfxName);
            if (!File.Exists(certPath)) return false;

            // EphemeralKeySet is enough because only the thumbprint is read, so no private key is
            // persisted for this check.
            using var rootCert = new X509Certificate2(
                certPath,
                PfxPwd,
                X509KeyStorageFlags.EphemeralKeySet);

            return IsInStore(rootCert.Thumbprint, StoreLocation.CurrentUser)
                || IsInStore(rootCert.Thumbprint, StoreLocation.LocalMachine);
        }
        catch (Exception ex)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(ex, "Web server: cannot check root certificate trust");
            return false;
        }
    }

    private static bool IsInStore(string thumbprint, StoreLocation location)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, location);
            // OpenExistingOnly makes a missing store throw, which the catch turns into false.
            store.Open(OpenFlags.OpenExistingOnly);
            return store.Certificates.Any(c =>
                string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Loads the existing root and ensures it is trusted, or creates a new 4096-bit RSA root,
    /// writes it out and installs it.
    /// </summary>
    public static X509Certificate2 GetOrCreate(string docsPath)
    {
        var folder = ServerPaths.GetCertificatesFolder(docsPath);
        Directory.CreateDirectory(folder);

        var rootPfx = Path.Combine(folder, PfxName);
        if (File.Exists(rootPfx))
        {
            var loaded = new X509Certificate2(
                rootPfx,
                PfxPwd,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            EnsureInTrustedStore(loaded);
            return loaded;
        }

        using var rsa = RSA.Create(4096);
        var request = new CertificateRequest(
            RootCn,
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Marks the certificate as a CA with no path-length limit and limits key usage to signing
        // certificates and CRLs, so the root can issue the leaf certificates.
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign,
                true));

        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // Valid from one day in the past for twenty years, so a clock that runs slightly behind
        // still accepts it.
        var rootCert = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(20));

        File.WriteAllBytes(rootPfx, rootCert.Export(X509ContentType.Pfx, PfxPwd));
        File.WriteAllBytes(
            Path.Combine(folder, PemName),
            rootCert.Export(X509ContentType.Cert));

        EnsureInTrustedStore(rootCert);

        // Reloaded from the PFX so the returned certificate has a persisted, exportable key, the
        // same form as the load path.
        return new X509Certificate2(
            rootPfx,
            PfxPwd,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    /// <summary>
    /// A machine-wide copy is enough. Otherwise the root is added to the current user's Root store
    /// unless it is already there, and a failure surfaces as RootCertificateInstallationException.
    /// </summary>
    private static void EnsureInTrustedStore(X509Certificate2 rootCert)
    {
        if (IsInStore(rootCert.Thumbprint, StoreLocation.LocalMachine))
            return;

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (store.Certificates.All(c => c.Thumbprint != rootCert.Thumbprint))
        {
            try
            {
                store.Add(rootCert);
            }
            catch (CryptographicException ex)
            {
                throw new RootCertificateInstallationException(
                    "Failed to install root certificate into the trusted store.",
                    ex);
            }
        }
    }
}

public class RootCertificateInstallationException : Exception
{
    public RootCertificateInstallationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Hands Kestrel the leaf certificate for the current address set, with all access serialised
/// through _gate.
/// </summary>
public sealed class LeafCertProvider
{
    /// <summary>
    /// Within this interval of the last check, Current returns the cached certificate without
    /// enumerating addresses.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(5);

    private readonly X509Certificate2 _rootCa;
    private readonly string _docsPath;
    private readonly object _gate = new();

    private X509Certificate2 _current;
    private string _ipsKey;
    private DateTime _checkedAt;

    public LeafCertProvider(X509Certificate2 rootCa, string docsPath)
    {
        _rootCa = rootCa;
        _docsPath = docsPath;
        var ips = LeafCertFactory.GetLocalIps();
        _ipsKey = KeyOf(ips);
        // Failures here propagate to the constructor's caller, unlike in Current.
        _current = LeafCertFactory.GetForIps(rootCa, docsPath, ips);
        _checkedAt = DateTime.UtcNow;
    }

    public X509Certificate2 Current
    {
        get
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                if (now - _checkedAt < RecheckInterval) return _current;
                // The check time moves forward before the lookup, so a failing lookup is retried
                // only after another interval.
                _checkedAt = now;

                try
                {
                    var ips = LeafCertFactory.GetLocalIps();
                    var key = KeyOf(ips);
                    if (key == _ipsKey) return _current;

                    _current = LeafCertFactory.GetForIps(_rootCa, _docsPath, ips);
                    _ipsKey = key;
                }
                catch
                {
                }
                // After a swallowed failure, the previous certificate is still served.
                return _current;
            }
        }
    }

    private static string KeyOf(IEnumerable<string> ips) =>
        string.Join("_", ips.OrderBy(s => s, StringComparer.Ordinal));
}

/// <summary>
/// Issues leaf certificates signed by the root and caches one PFX per address set.
/// </summary>
public static class LeafCertFactory
{
    private const string PfxPwd = "<leaf-pfx-password>";

    public static X509Certificate2 GetForCurrentIps(X509Certificate2 rootCa, string docsPath) =>
        GetForIps(rootCa, docsPath, GetLocalIps());

    public static X509Certificate2 GetForIps(
        X509Certificate2 rootCa,
        string docsPath,
        IReadOnlyList<string> ips)
    {
        var folder = ServerPaths.GetCertificatesFolder(docsPath);
        Directory.CreateDirectory(folder);

        // An empty list falls back to the IPv4 loopback, so the CN and file name are never empty,
        // for example leaf-127.0.0.1.pfx.
        if (ips.Count == 0) ips = new[] { IPAddress.Loopback.ToString() };
        // Uses the same ordinal sort as KeyOf, so one address set maps to one file whatever its
        // order.
        var leafPfx = Path.Combine(folder, "leaf-" + string.Join("_", ips.OrderBy(s => s, StringComparer.Ordinal)) + ".pfx");

        // A cached file is reused only if it still chains to the given root. A file from another
        // root, or one that cannot be opened, is deleted and reissued.
        if (File.Exists(leafPfx))
        {
            var valid = false;
            try
            {
                using var cached = new X509Certificate2(
                    leafPfx,
                    PfxPwd,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                valid = IsSignedByRoot(cached, rootCa);
            }
            catch (CryptographicException)
            {
                valid = false;
            }

            if (valid)
            {
                // Reopened because the instance used for the check is disposed at the end of its
                // block.
                return new X509Certificate2(
                    leafPfx,
                    PfxPwd,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            }

            try
            {
                // A failed delete is ignored, since WriteAllBytes below overwrites the file.
                File.Delete(leafPfx);
            }
            catch
            {
            }
        }

        using var rsa = RSA.Create(2048);
        // The CN takes the first address in the list's own order, not the sorted order used for
        // the file name.
        var request = new CertificateRequest(
            "CN=" + ips.First(),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // The SAN lists every address, both loopbacks and localhost, plus the machine name when
        // IdnMapping accepts it.
        var sanBuilder = new SubjectAlternativeNameBuilder();
        foreach (var ip in ips)
            sanBuilder.AddIpAddress(IPAddress.Parse(ip));
        sanBuilder.AddIpAddress(IPAddress.Loopback);
        sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
        sanBuilder.AddDnsName("localhost");
        if (IsUsableDnsName(Environment.MachineName))
            sanBuilder.AddDnsName(Environment.MachineName);

        request.CertificateExtensions.Add(sanBuilder.Build(false));
        // Names the issuing root by its key, so a chain is built to this root even when an older root
        // of the same name is still in the trusted store.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(rootCa, true, false));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                true));
        // The critical extended key usage is limited to the TLS server authentication OID.
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") },
                true));

        // Eight bytes of the current UTC tick count, so certificates issued at different moments
        // get different serials.
        var serial = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
        // CertificateRequest.Create rejects a validity range outside the issuer's, so the two-year
        // span must fit within the root's.
        var leaf = request.Create(
            rootCa,
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(2),
            serial);

        // Create returns a certificate without a private key, so rsa's key is attached before the
        // PFX export.
        var leafWithKey = leaf.CopyWithPrivateKey(rsa);
        var pfxBytes = leafWithKey.Export(X509ContentType.Pfx, PfxPwd);
        File.WriteAllBytes(leafPfx, pfxBytes);

        return new X509Certificate2(
            pfxBytes,
            PfxPwd,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
    }

    public static bool IsUsableDnsName(string name)
    {
        // Null, empty or whitespace names, and names IdnMapping rejects with ArgumentException,
        // return false.
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            new System.Globalization.IdnMapping().GetAscii(name);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Text forms of the addresses from WebServerAddress.All.
    /// </summary>
    internal static List<string> GetLocalIps() =>
        WebServerAddress.All().Select(a => a.ToString()).ToList();

    private static bool IsSignedByRoot(X509Certificate2 leaf, X509Certificate2 root)
    {
        // Trusts only the given root, with no revocation check. The result is true only if the
        // chain builds and ends at a certificate with the root's thumbprint.
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        if (!chain.Build(leaf)) return false;
        // The last chain element is the trust anchor.
        var anchor = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
        return string.Equals(anchor.Thumbprint, root.Thumbprint, StringComparison.OrdinalIgnoreCase);
    }
}

using System;

namespace GALRALIX.Connector.Desktop.Core;

public static class NavigationPolicy
{
    public const string Home = "http://127.0.0.1:5208/";

    public static NavigationTarget Classify(string address)
    {
        // Unparsable or relative addresses, and any carrying login details, are blocked before
        // scheme checks.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0)
        {
            return NavigationTarget.Blocked;
        }

        if (uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" && uri.Port == 5208)
        {
            return NavigationTarget.Application;
        }

        // Secure public sites only: HostNameType Dns excludes IP literals, and IsLoopback excludes
        // localhost, so both go to Blocked.
        return uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback && uri.HostNameType == UriHostNameType.Dns
            ? NavigationTarget.ExternalBrowser
            : NavigationTarget.Blocked;
    }
}

public enum NavigationTarget
{
    Blocked,
    Application,
    ExternalBrowser
}

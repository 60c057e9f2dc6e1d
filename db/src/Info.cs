using System;

internal class Info
{
    const string versionBase = "1.0.";

    public const string Version = versionBase + "212.0";

    public const string Company = "Jalrotra";

    public const string Copyright = "Copyright © " + Company + " 2017";

    public const string Product = "Qixium";
}

using System.Runtime.Versioning;

namespace FenvaRix;

public static partial class WebsiteTests
{
}

using System;
using Branding = BrandingHelper.BrandingHelper;

namespace BrandingInfo
{
    /// <summary>
    /// Prints what the branding DLL gives, or the defaults when there is none.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Console.WriteLine($"Brand name: {Branding.BrandName}");
            Console.WriteLine($"Help URL: {Branding.HelpURL}");
            Console.WriteLine($"Rebranding type: {Branding.RebrandingType}");
        }
    }
}

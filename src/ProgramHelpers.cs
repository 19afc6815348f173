/*
 * Holds the web host built at startup in a static property so other code can reach it.
 */
using Microsoft.AspNetCore.Hosting;

namespace RenvoLin
{
    public static class ProgramHelpers
    {

        public static IWebHost WebHost { get; set; }
    }
}

/*
 * Returns true only when the environment variable ambiente equals "dev" exactly; unset returns
 * false.
 */
using System;

namespace Cashlogy
{
    public class Utils
    {
         public static Boolean IsDev()
        {
            string ambiente = Environment.GetEnvironmentVariable("ambiente");

            return ambiente != null && ambiente.Equals("dev");
        }
    }
}

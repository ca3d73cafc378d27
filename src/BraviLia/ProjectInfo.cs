/*
 * Reads the company name, product name and file version of the executing assembly from its
 * attributes and its file's version information.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BraviLia
{
    public static class ProjectInfo
    {
        /// <summary>
        /// Company Name string
        /// </summary>
        public static string companyname
        {
            get
            {
                // This default is used only when the assembly has no AssemblyCompanyAttribute.
                var company = "Example Roadway Agency";
                var companyAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).OfType<AssemblyCompanyAttribute>()
                      .FirstOrDefault();
                if (companyAttribute != null) company = companyAttribute.Company;
                return company;
            }
        }

        /// <summary>
        /// Product name string
        /// </summary>
        public static string productname
        {
            get
            {
                // This default is used only when the assembly has no AssemblyProductAttribute.
                var product = "TalsaNexC3D";
                var productAttribute = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false).OfType<AssemblyProductAttribute>()
                      .FirstOrDefault();
                if (productAttribute != null) product = productAttribute.Product;
                return product;
            }
        }

        /// <summary>
        /// Version string
        /// </summary>
        public static string VersionName
        {
            get
            {
                // Comes from the file's version resource, not from AssemblyVersion, so it can
                // differ from the assembly version.
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
        }



    }
}

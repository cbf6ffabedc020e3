using System.Reflection;

namespace MelsaRa.AppBuster.WinApp 
{
    /// <summary>
    /// Product metadata read from the attributes of the executing assembly.
    /// </summary>
    public static class ProductVersion
    {
		
		private static string _ProductName;
		private static string _Copyright;
		
		/// <summary>
		/// Returns the Product Version String with the 3 Versions (Major.Minor.Build)
		/// </summary>
		public static string VersionString
        {
			get
			{
                AssemblyName name = Assembly.GetExecutingAssembly().GetName();
                return string.Format("{0}.{1}.{2}", name.Version.Major, name.Version.Minor, name.Version.Build );
			}
		}

		/// <summary>
		/// Returns the Product Version String with the 3 Versions including "V" as prefix (e.g. V199.179.2354)
		/// </summary>
		public static string VersionStringComplete
        {
			get
			{
				// Resources.About_Version is a format string that receives VersionString as {0}.
				return string.Format( MelsaRa.AppBuster.WinApp.Properties.Resources.About_Version, VersionString );
			}
		}

		/// <summary>
		/// Returns the Company Name from the Assembly
		/// </summary>
		public static string Company
        {
			get
			{
				object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
				if ( customAttributes.Length != 0 )
                {
					return ((AssemblyCompanyAttribute)customAttributes[0]).Company;
				}
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Returns the Product Name from the Assembly
		/// </summary>
		public static string ProductName
        {
			get
			{
				// Cached after the first read. A missing attribute caches string.Empty, so the
				// lookup is not repeated.
				if (_ProductName == null)
                {
                    object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), true);
					_ProductName = ( customAttributes.Length != 0 ) ? ((AssemblyProductAttribute)customAttributes[0]).Product : string.Empty;
				}
				return _ProductName;
			}
		}

		/// <summary>
		/// Returns the Copyright from the Assembly
		/// </summary>
		public static string Copyright
        {
			get
			{
				if (_Copyright == null)
                {
                    object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
					// The replacement below is case-sensitive: only "(c)" becomes ©, and "(C)"
					// stays as is.
					_Copyright = (customAttributes.Length != 0) ? ((AssemblyCopyrightAttribute)customAttributes[0]).Copyright : string.Empty;
                    // (c) -> copyright sign
                    _Copyright = _Copyright.Replace("(c)", "\u00A9");
				}
				return _Copyright;
			}
		}

    }
}

#pragma warning disable 1591

namespace AlsaVik
{
	/// <summary>
	///  Aapt-generated type providing access to the application's resources. Developers should not change the contents
	///  of this file by hand; it is maintained by the Xamarin "Managed Resource Compiler" MSBuild task.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.3.99.85")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}

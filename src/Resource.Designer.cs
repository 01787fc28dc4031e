#pragma warning disable 1591

namespace JalvaTro
{
	public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
	{

		public Resource()
                        : base()
		{
		}

	}
}
#pragma warning restore 1591

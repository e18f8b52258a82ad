// Stand-in for the product's ProductInfo COM type library (Interop.PMLProductInfo): its interface
// only. Mono cannot activate COM classes, so no class implements it here.
namespace Interop.PMLProductInfo
{
    public interface ProductInfo
    {
        string ProductVersion { get; }
    }
}

/*
 * Named places in a page layout where templates can be put.
 */
namespace Quaretix.InShop.Misc.GlobalConstants
{
    public enum TemplatePosition
    {
        HeaderBottom,
        FooterTop
    }
}

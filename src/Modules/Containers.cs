/*
 * Controls that hold an included template, either built from a template or already rendered as
 * text, and both carry the template's path through IIncludedTemplate; ICalledTemplate gives a
 * called template its own and its parent's parameters.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Quaretix.InShop.Modules
{
    public interface IIncludedTemplate
    {
        string TemplatePath { get; set; }
    }

    /// <summary>
    /// Naming container of an instantiated template
    /// </summary>
    public class Container : Control, INamingContainer, IIncludedTemplate
    {
        public Container()
        {
        }

        /// <summary>
        /// Lets a container built outside the control tree, such as the header that LevelMenu
        /// renders itself, know its page before it renders.
        /// </summary>
        public Container(Page page)
        {
            Page = page;
        }

        public string TemplatePath { get; set; }
    }

    /// <summary>
    /// Already rendered template text
    /// </summary>
    public class LiteralContainer : Literal, IIncludedTemplate
    {
        public string TemplatePath { get; set; }
    }

    public interface ICalledTemplate
    {
        AttributeCollection CurrentParameters { get; }
        AttributeCollection ParentParameters { get; }
    }
}

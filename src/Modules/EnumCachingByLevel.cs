/*
 * Declares three caching-level choices, each pinned to a fixed integer value from 0 to 2.
 */
using System.Web;
using System.Web.Mail;
using System.Web.UI.HtmlControls;
using System.Security.Cryptography;

namespace Quaretix.InShop.Modules {
    public enum EnumCachingByLevel {
        ForCurrentLevel = 0,
        ForFirstLevel = 1,
        ForCategorization = 2,
    }
}

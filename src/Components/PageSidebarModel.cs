/*
 * Holds the value that the sidebar view component receives as current, for the PageSidebar view.
 */
namespace Volo.Abp.Account.Web.Components;

public class PageSidebarModel
{
    /// <summary>
    /// 菜单key
    /// </summary>
    public string Current { get; set; }
}

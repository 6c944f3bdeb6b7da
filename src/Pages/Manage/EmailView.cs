/*
 * Renders the email page for the Email model. It writes a sidebar, then either a "not set" line or
 * a masked address with a verified or unverified badge, then a tips block and a link to
 * Credential?type=2. The link label also depends on whether an email is set. All output is static
 * HTML written in order, and only the branches read the model.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor.Internal;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Volo.Abp.Account.Web.Components;

// Registers this hand-compiled view as the Razor page /Pages/Manage/Email.cshtml.
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(Volo.Abp.Account.Web.Pages.Manage.EmailView), "mvc.1.0.razor-page", "/Pages/Manage/Email.cshtml")]

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public sealed class EmailView : Page
    {
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<Email> Html { get; private set; }

        /// <summary>
        /// Model depends on PageContext being set, because ViewData is cast from it.
        /// </summary>
        public ViewDataDictionary<Email> ViewData => (ViewDataDictionary<Email>)PageContext?.ViewData;

        public Email Model => ViewData.Model;

        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            ViewBag.Title = "安全邮箱";
            WriteLiteral("<div class=\"admin-container\">\r\n    ");
            // The sidebar view component is rendered inline, with "Manage.Email" as its argument.
            Write(await Component.InvokeAsync(typeof(PageSidebarViewComponent), "Manage.Email").ConfigureAwait(false));
            WriteLiteral("\r\n    <div class=\"main_body\">\r\n        <ul class=\"tab-nav nav\">\r\n            <li><i></i>安全邮箱</li>\r\n        </ul>\r\n        <div class=\"main_content\">\r\n            <div class=\"content\">\r\n");

            // A null, empty or whitespace email takes the unset branch, so neither the masked
            // address nor any badge is written.
            if (Model.UserEmail.IsNullOrWhiteSpace())
            {
                WriteLiteral("                    <div class=\"text\"> 未设置 </div>\r\n");
            }
            else
            {
                WriteLiteral("                    <div class=\"text\"> ");
                Write(Model.UserEmail.Left(3) + "****" + Model.UserEmail.Substring(Model.UserEmail.LastIndexOf('@')));
                WriteLiteral("</div>\r\n");

                // The badge is shown only when an address exists, and it reflects EmailConfirmed
                // from the page model.
                if (Model.EmailConfirmed)
                {
                    WriteLiteral("                        <div class=\"verified\">\r\n                            <i class=\"fa fa-check-circle\"></i>已验证\r\n                        </div>\r\n");
                }
                else
                {
                    WriteLiteral("                        <div class=\"verified unverified\">\r\n                            <i class=\"fa fa-info-circle\"></i>未验证\r\n                        </div>\r\n");
                }
            }

            WriteLiteral("            </div>\r\n            <div class=\"tips\">安全邮箱可用于登录账号，找回密码或其他安全验证，若该邮箱已丢失或停用，请立即更换以保护账号安全。</div>\r\n            <div class=\"ctl\">\r\n                <a class=\"btn\" href=\"Credential?type=2\">");
            // This uses the same blank-email test as the branch above, so the label reads "set"
            // when there is no address and "change" when there is one.
            Write(Model.UserEmail.IsNullOrWhiteSpace() ? "设置" : "更换");
            WriteLiteral("安全邮箱</a>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>");
        }
    }
}

/*
 * Renders the license and activation page as fixed HTML in three parts: a status card, a request
 * form and a card for pasting or opening a license. The form, with id license-request-form, goes
 * through the form tag helpers inside a scope that is opened and closed around it. A Scripts
 * section adds a reference to license.js. The elements get ids such as license-store,
 * request-text, license-activate and license-recover, so a script can find them by id. Warning
 * 1591, about missing XML comments on public members, is off until the matching restore at the
 * end.
 */
#pragma warning disable 1591

namespace GALRALIX.Connector.Admin.Pages.Setup
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    // The Identifier metadata ties this class to /Pages/Setup/License.cshtml.
    // CreateNewOnMetadataUpdate makes a hot-reload edit produce a new type rather than patch this
    // one.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Setup/License.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Setup_License : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// Holds the context of the tag-helper element being processed. Begin sets it and End swaps
        /// it back to the enclosing context, so it is only valid between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the lazy scope manager; it stays null until the first access below.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Built on first use because it binds StartTagHelperWritingScope and
        /// EndTagHelperWritingScope of this page instance, which can't be referenced from a field
        /// initializer.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Lets content registered for the end of a form, such as hidden inputs, be written just
        /// before the closing tag.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom, so the order of the calls is the order of the HTML.
        /// Warning 1998 is off for the async child-content lambdas, which contain no await.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The summary card starts with "checking" placeholder text in license-title,
            // license-detail and license-badge. The page sets no real license state itself.
            WriteLiteral("<div class=\"commercial-kicker dark-kicker\">A SUA INSTALAÇÃO</div>\n<div class=\"page-intro\"><h1>Licença e ativação</h1><p class=\"muted\">Ative o ZGconnector para esta loja e este computador.</p></div>\n<div class=\"license-summary card\"><span class=\"license-symbol\" aria-hidden=\"true\">ZG</span><div><span class=\"small muted\">ZGCONNECTOR PROFESSIONAL</span><h2 id=\"license-title\">A consultar licença…</h2><p id=\"license-detail\" class=\"muted\">Aguarde um momento.</p></div><span class=\"badge\" id=\"license-badge\">A verificar</span></div>\n<div class=\"grid two license-columns\">\n<section class=\"card\"><div class=\"commercial-kicker dark-kicker\">PASSO 01</div><h2>Pedir a sua licença</h2><p class=\"muted\">Indique o endereço exato da loja. Envie o pedido ao fornecedor do ZGconnector.</p>\n");
            // Opens a scope for the form element. The hash string is a unique key for this
            // tag-helper site. The lambda is the child content and runs only when the output
            // content is requested.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "596a81a1b399325825b757d44eb620f14f9c44ee1c26ca1650b91d66b785a4b64090", async() => {
                // The browser checks required, type="url" and maxlength 2048 before the form's
                // submit event fires.
                WriteLiteral(@"<label for=""license-store"">Endereço da loja</label><input id=""license-store"" type=""url"" placeholder=""https://a-sua-loja.pt"" autocomplete=""url"" required maxlength=""2048"" /><div class=""actions""><button class=""btn"" type=""submit"">Gerar pedido de ativação</button></div>");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Adds id="license-request-form" from the shared static attribute, so script code can
            // find the form.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Runs every added helper in Order, letting each one change the tag, its attributes
            // and its content.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the child-content lambda is rendered into the
            // output. Otherwise the lambda's markup is never written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Pops the form scope and restores the outer context, which is null at this top level.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The result block stays hidden until something removes the hidden attribute. Its
            // download link carries the file name ZGconnector.zg-request. Pasted license text is
            // capped at 32768 characters, and the file picker offers .zg-license and .json.
            WriteLiteral("\n<div id=\"request-result\" hidden><label for=\"request-text\">Pedido de ativação</label><textarea id=\"request-text\" readonly rows=\"6\"></textarea><div class=\"actions\"><button id=\"request-copy\" class=\"btn secondary\" type=\"button\">Copiar pedido</button><a id=\"request-download\" class=\"btn secondary\" download=\"ZGconnector.zg-request\">Guardar ficheiro</a></div><p class=\"small muted\">Inclui o endereço da loja e a identificação da instalação. Não contém palavras-passe ou chaves da loja.</p></div><div id=\"request-msg\" role=\"status\"></div></section>\n<section class=\"card\"><div class=\"commercial-kicker dark-kicker\">PASSO 02</div><h2>Ativar ou renovar</h2><p class=\"muted\">Abra o ficheiro de licença recebido. Pode também colar o conteúdo.</p>\n<label for=\"license-file\">Ficheiro .zg-license</label><input type=\"file\" id=\"license-file\" accept=\".zg-license,.json\" /><label for=\"license-content\">Conteúdo da licença</label><textarea id=\"license-content\" rows=\"6\" maxlength=\"32768\" placeholder=\"Cole aqui a licença recebida\"></textarea>");
            // "Continue" links to /Setup/Phc, the first step of the wizard on the next page. The
            // recovery button sits inside a details element, so it stays folded away by default.
            WriteLiteral("<div class=\"actions\"><button id=\"license-activate\" class=\"btn\" type=\"button\">Validar e ativar licença</button></div><div id=\"license-msg\" role=\"status\"></div></section>\n</div>\n<div class=\"commercial-bottom\"><div><strong>Os seus dados ficam preservados.</strong><p>Se a licença terminar, os envios ficam bloqueados. Pode continuar a consultar o painel e a gerir backups.</p></div><a href=\"/Setup/Phc\">Continuar para o PHC →</a></div>\n<details class=\"card\" style=\"margin-top:20px\"><summary>Recuperar ativação após mudar de computador ou corrigir o relógio</summary><p class=\"muted\">Use apenas com orientação do fornecedor. Será criada uma nova identificação de instalação e precisará de uma nova licença. Os produtos, fotografias, ligações e backups ficam preservados.</p><button id=\"license-recover\" class=\"btn secondary\" type=\"button\">Recuperar ativação</button><div id=\"recovery-msg\" role=\"status\"></div></details>\n");
            // Registers the Scripts section for the layout to render. Razor raises an error if a
            // defined section is never rendered.
            DefineSection("Scripts", async() => {
                WriteLiteral("<script src=\"/_content/GALRALIX.Connector.Admin/js/license.js\"></script>");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the page activator before ExecuteAsync runs. The default! initializer only
        /// satisfies nullable analysis.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Setup_License> Html { get; private set; } = default!;
        /// <summary>
        /// Null when PageContext is null. Otherwise a cast of the context's view data to this
        /// page's own type.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_License> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_License>)PageContext?.ViewData;
        /// <summary>
        /// Reads through ViewData, so it needs PageContext to be set first.
        /// </summary>
        public Pages_Setup_License Model => ViewData.Model;
        /// <summary>
        /// One static instance is shared by every request. HtmlString keeps the value from being
        /// encoded again, and DoubleQuotes sets the quote style written for it.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("license-request-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591

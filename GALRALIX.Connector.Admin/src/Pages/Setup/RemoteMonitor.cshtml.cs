/*
 * Renders the remote-monitoring setup page, which links the connector to the store's monitoring
 * plugin and pairs a phone through a QR code. ExecuteAsync writes the sections in order and sends
 * the link form through the form tag helpers. The page holds no behaviour of its own: the
 * "Scripts" section loads a QR library and then a page script that works on the element ids
 * written here. The script URL carries AssetVersion.Value.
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
#nullable restore
using GALRALIX.Connector.Admin;

#line default
#line hidden
#nullable disable
#nullable restore
using Microsoft.AspNetCore.Mvc;

#line default
#line hidden
#nullable disable
#nullable restore
using Microsoft.AspNetCore.Mvc.RazorPages;

#line default
#line hidden
#nullable disable
#nullable restore
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
using GALRALIX.Connector.Admin.Infrastructure;

#line default
#line hidden
#nullable disable
    // Ties this class to the /Pages/Setup/RemoteMonitor.cshtml page identifier used to route to
    // it.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Setup/RemoteMonitor.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Setup_RemoteMonitor : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// The form's id is kept as an HtmlString, so it is written as given without encoding; it
        /// is added as a plain HTML attribute, not one bound to a helper property.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("remote-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 0649
        /// <summary>
        /// Current tag-helper context, only valid between Begin and End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// The scope manager is created on first access and wired to the page's writing scopes, so
        /// the form's inner markup can be captured before the form helper writes it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        /// <summary>
        /// The form element gets both of these helpers; the second lets content registered for the
        /// end of the form be written before the closing tag.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the intro, the link form, the status card and the QR card, then registers the
        /// script section.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// remote-message is a live status region that screen readers announce when its text changes.
WriteLiteral("<h1>App Android · MELDENEX Monitor</h1>\n<p class=\"muted\">Acompanha a loja e o conector no telemóvel, mesmo fora da loja. O computador envia apenas um resumo pela Internet.</p>\n<div id=\"remote-message\" role=\"status\" aria-live=\"polite\"></div>\n<section class=\"card\"><h2>Ligação ao WordPress</h2><p>Instala o plugin MELDENEX Monitor na loja. Em <strong>MELDENEX Monitor → Associar dispositivo</strong>, escolhe <strong>ZGconnector Windows</strong> e gera um código.</p>\n");
            // The form's child content: the site URL field is a required url input and the code
            // field is a password input capped at 100 characters. Only "Associar conector" submits
            // the form; the other two buttons have type="button", so clicking them never submits.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "52a34f4ddfd775c5dc88f197810da7ab694b2cc9d5b6aba9b9e3d91f69ec01873762", async() => {
                WriteLiteral("<label for=\"remote-site\">Endereço HTTPS da loja</label><input id=\"remote-site\" type=\"url\" placeholder=\"https://a-tua-loja.example\" required autocomplete=\"url\" />\n<label for=\"remote-code\">Código de ligação</label><input id=\"remote-code\" type=\"password\" required maxlength=\"100\" autocomplete=\"off\" />\n<div class=\"actions\"><button class=\"btn\" type=\"submit\">Associar conector</button><button class=\"btn secondary\" type=\"button\" id=\"remote-send\">Enviar resumo agora</button><button class=\"btn secondary\" type=\"button\" id=\"remote-disconnect\">Desligar monitorização</button></div>");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Adds id="remote-form" to the output so the page script can find the form.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
// The QR button starts disabled and its panel starts hidden; nothing on this page changes either,
// so the page script must enable and show them.
WriteLiteral("</section>\n<section class=\"card\" style=\"margin-top:16px\"><h2>Estado</h2><div id=\"remote-state\">A carregar…</div><p class=\"muted small\">O resumo é enviado aproximadamente a cada minuto. Inclui estado da sincronização, última leitura, contagens de produtos/falhas e resultado do backup. Não inclui credenciais, dados de clientes, fotografias ou a base PHC. O histórico de falhas usa as 5.000 entradas mais recentes, tal como o painel local.</p></section>\n<section class=\"card\" style=\"margin-top:16px\"><h2>Ligar o telemóvel por QR code</h2><p>Instala a APK MELDENEX Monitor 1.0.1 ou posterior. Com o conector associado à loja, gera o QR e aponta-lhe a câmara do Android. Abre a ligação e toca em <strong>Abrir MELDENEX Monitor</strong>.</p><button class=\"btn\" type=\"button\" id=\"remote-qr-create\" disabled>Gerar QR para telemóvel</button><div id=\"remote-qr-panel\" hidden><div id=\"remote-qr\" style=\"display:inline-block;padding:24px;background:white;margin-top:16px\" role=\"img\" aria-label=\"QR code de associação do Android\"></div><p id=\"remo");
WriteLiteral("te-qr-code\"></p><p id=\"remote-qr-expiry\" class=\"muted\"></p></div><p>As notificações imediatas são configuradas no plugin WordPress. Sem essa configuração, a app faz consultas periódicas, que o Android pode adiar.</p></section>\n");
            // The QR library is written before the page script; classic scripts run in document
            // order, so the library is loaded before the page script runs.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n<script src=\"/_content/GALRALIX.Connector.Admin/vendor/qrcodejs/qrcode.min.js?v=1\"></script>\n<script");
                // Builds the src attribute from two parts. The literal path prefix is written as
                // is, while AssetVersion.Value is HTML-encoded, and a new version value gives a
                // new URL.
                BeginWriteAttribute("src", " src=\"", 2416, "\"", 2521, 2);
                WriteAttributeValue("", 2422, "/_content/GALRALIX.Connector.Admin/js/remote-monitor.js?v=", 2422, 52, true);
#nullable restore
WriteAttributeValue("", 2474, AssetVersion.Value, 2474, 47, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("></script>\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled in by the page activator through RazorInject before rendering.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Setup_RemoteMonitor> Html { get; private set; } = default!;
        /// <summary>
        /// Typed view data cast from the page context; null if PageContext is not set.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_RemoteMonitor> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_RemoteMonitor>)PageContext?.ViewData;
        public Pages_Setup_RemoteMonitor Model => ViewData.Model;
    }
}
#pragma warning restore 1591

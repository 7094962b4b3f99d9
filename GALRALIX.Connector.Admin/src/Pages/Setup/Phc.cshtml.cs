/*
 * Renders the PHC step of the setup wizard: a connection form with the id "form", a card for
 * scheduled catalog reads and an inline script. On load the script fills the form from
 * /api/setup/state. On submit it posts the settings to /api/setup/phc, and it polls
 * /api/catalog-read every five seconds to show read status. The script finds most elements through
 * browser globals named after element ids, such as server, database, integrated and form. A
 * readLoaded flag keeps polling from overwriting read settings the user is still editing. Warning
 * 1591 is off for the file.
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
    // Ties this class to /Pages/Setup/Phc.cshtml. On a hot-reload edit a new type is created
    // rather than this one being patched.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Setup/Phc.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Setup_Phc : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// Current tag-helper context. Begin and End replace it, so it is meaningful only between
        /// the two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first access because it needs this instance's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope delegates.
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the HTML in document order. Warning 1998 covers the await-free child-content
        /// lambdas.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Wizard links run 1 to 5 across PHC, WooCommerce, Regras, Produtos and Sincronizar.
            // This page is step 1.
            WriteLiteral("<h1>Configuração · PHC</h1>\n<div class=\"wizard\"><a href=\"/Setup/Phc\">1. PHC</a><a href=\"/Setup/WooCommerce\">2. WooCommerce</a><a href=\"/Setup/Rules\">3. Regras</a><a href=\"/Products\">4. Produtos</a><a href=\"/Setup/AutoSync\">5. Sincronizar</a></div>\n<div class=\"card\">");
            // Opens the scope for the connection form. Its child-content lambda is rendered only
            // if no tag helper replaces the content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "a1307732ceeeb83e1a1f2a02fb67de0490a2964d8363b7c420fd6cf5bf5664233527", async() => {
                // The password field is never pre-filled. Its placeholder says to leave it empty
                // to keep the stored value, and the script sends null in that case. "Trust
                // certificate" starts unchecked, and the profile field defaults to
                // example-readonly.
                WriteLiteral(@"
<div class=""row""><div><label>Servidor / instância SQL</label><input id=""server"" required placeholder=""SERVIDOR\\SQLEXPRESS"" /></div><div><label>Base de dados PHC</label><input id=""database"" required /></div></div>
<label><input id=""integrated"" type=""checkbox"" checked /> Usar autenticação Windows</label>
<div class=""row""><div><label>Utilizador SQL (se aplicável)</label><input id=""user"" /></div><div><label>Password SQL</label><input id=""password"" type=""password"" placeholder=""deixar vazio para manter"" /></div></div>
<div class=""row""><div><label>Perfil PHC</label><input id=""profile"" value=""example-readonly"" /></div><div><label>Armazém (opcional)</label><input id=""warehouse"" /></div></div>
<label><input id=""trust"" type=""checkbox"" /> Confiar no certificado SQL Server (usar apenas quando necessário)</label>
<div class=""actions""><button class=""btn"" type=""submit"">Guardar e testar ligação</button><a class=""btn secondary"" href=""/Setup/WooCommerce"">Seguinte</a></div><div id=""msg""></div>
");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Gives the form id="form", which the inline script uses as the global form to attach
            // onsubmit.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // Only when no helper set content of its own is the lambda's markup copied into the
            // form.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the form scope and restores the outer context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // readInterval is in minutes, from 1 to 1440, default 15. saveRead is a plain button
            // outside any form, so it triggers no form validation. The diagnostics link is a plain
            // GET to /api/diagnostics/phc-catalog.
            WriteLiteral(@"</div>
<div class=""card"">
  <h2>Leitura automática do catálogo PHC</h2>
  <p>Depois de validar a ligação, o catálogo é lido automaticamente. O envio para WooCommerce é controlado em Sincronizar.</p>
  <label><input id=""readEnabled"" type=""checkbox"" checked /> Atualizar catálogo automaticamente</label>
  <label for=""readInterval"">Intervalo da leitura (minutos)</label>
  <input id=""readInterval"" type=""number"" min=""1"" max=""1440"" value=""15"" />
  <div class=""actions""><button id=""saveRead"" class=""btn"" type=""button"">Guardar leitura automática</button><a class=""btn secondary"" href=""/Products"">Ver produtos</a></div>
  <div id=""readState"" class=""notice""></div><div id=""readMsg""></div>
  <div class=""actions""><a class=""btn secondary"" href=""/api/diagnostics/phc-catalog"">Descarregar diagnóstico PHC</a></div>
  <p class=""muted small"">Executa consultas de leitura com a ligação do serviço e descarrega o relatório. Pode demorar alguns minutos.</p>
</div>
");
            // Registers the Scripts section. After a successful save, the script resets readLoaded
            // and calls loadRead at once, so the checkbox and interval show the stored values
            // again. loadRead runs once and then every 5000 ms.
            DefineSection("Scripts", async() => {
                // The opening async block fills the form from /api/setup/state and swallows
                // errors, so the defaults stay. onsubmit calls preventDefault to stay on the page,
                // then always sends encrypt true and priceListCode null, and turns empty user,
                // password and warehouse into null. In loadRead, status 'reading' wins, then a
                // disabled setting, then 'failed' and 'completed'. So 'failed' with enabled false
                // shows as paused. Any lastError is added to the text and marks the message as a
                // failure.
                WriteLiteral(@"<script>
(async()=>{try{const s=await ds.get('/api/setup/state');if(s.phc){server.value=s.phc.server||'';database.value=s.phc.database||'';integrated.checked=s.phc.integratedSecurity;user.value=s.phc.username||'';profile.value=s.phc.profileName||'example-readonly';warehouse.value=s.phc.warehouseCode||'';trust.checked=s.phc.trustServerCertificate}}catch{}})();
form.onsubmit=async e=>{e.preventDefault();try{const r=await ds.post('/api/setup/phc',{server:server.value,database:database.value,integratedSecurity:integrated.checked,username:user.value||null,password:password.value||null,encrypt:true,trustServerCertificate:trust.checked,profileName:profile.value,warehouseCode:warehouse.value||null,priceListCode:null});ds.msg(msg,r.success?'Ligação PHC validada. A leitura automática será iniciada assim que o serviço estiver disponível.':'Ligação falhou.',r.success)}catch(x){ds.msg(msg,x.message,false)}};
let readLoaded=false;
async function loadRead(){
  try {
    const r=await ds.get('/api/catalog-read');
    if(!readLoaded){document.getElementById('readEnabled').checked=r.settings.enabled;document.getElementById('readInterval').value=r.settings.intervalMinutes;readLoaded=true}
    const state=r.state;
    const label=state.status==='reading'?'A ler PHC':!r.settings.enabled?'Leitura automática pausada':state.status==='failed'?'Erro na leitura':state.status==='completed'?'Catálogo atualizado':'A aguardar leitura';
    const last=state.lastFinishedAt?new Date(state.lastFinishedAt).toLocaleString():'—';
    ds.msg(document.getElementById('readState'),`${label} · ${state.products} produtos · Última leitura: ${last}${state.lastError?' · '+state.lastError:''}`,!state.lastError);
  }catch(e){ds.msg(document.getElementById('readState'),e.message,false)}
}
document.getElementById('saveRead').onclick=async()=>{
  try{await ds.post('/api/catalog-read/settings',{enabled:document.getElementById('readEnabled').checked,intervalMinutes:Number(document.getElementById('readInterval').value)});ds.msg(document.getElementById('readMsg'),'Configuração da leitura guardada.');readLoaded=false;await loadRead()}
  catch(e){ds.msg(document.getElementById('readMsg'),e.message,false)}
};
loadRead();setInterval(loadRead,5000);
</script>");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled by the page activator before rendering. The default! initializer only quiets
        /// nullable warnings.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Setup_Phc> Html { get; private set; } = default!;
        /// <summary>
        /// Null when PageContext is null. Otherwise the context's view data cast to this page type.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_Phc> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_Phc>)PageContext?.ViewData;
        public Pages_Setup_Phc Model => ViewData.Model;
        /// <summary>
        /// A shared static id="form" attribute. HtmlString stops it from being encoded again when
        /// written.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    }
}
#pragma warning restore 1591

/*
 * Renders the publication-rules setup page, where an admin chooses which catalogue products may be
 * published to the online store. ExecuteAsync writes the static markup in order: headline metrics,
 * a category tree and a tag list (each with a two-option mode select), photo-policy radios, a
 * preview panel and a save button. The two mode selects get their option elements through the
 * tag-helper pipeline, and each option is opened with Begin and closed with End. A "Scripts"
 * section holds the client script that drives the page. The script loads state from
 * /api/publication/state and keeps the chosen category keys and tags in two Sets. It sends the
 * current rules to /api/publication/preview after a short debounce, and to /api/publication/rules
 * on save.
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
    // Ties this class to the /Pages/Setup/Publication.cshtml page identifier, which the Razor
    // runtime uses to find the page for that path.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Setup/Publication.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Setup_Publication : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        /// <summary>
        /// Shared, immutable value="0" attribute, reused by both mode selects for the "all,
        /// including new ones" option; the script reads mode 0 as "every current key is selected".
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "0", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Shared value="1" attribute for the "selected only" option; the script treats
        /// Number(select.value)===1 as manual approval and only then enables the checkboxes.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "1", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 0649
        /// <summary>
        /// Context of the tag helper being rendered right now; Begin replaces it and End restores
        /// the outer one, so it is only meaningful between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// Runs every tag helper that has been added to a context, in the order the runtime sorts
        /// them.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Backing field for the lazily created scope manager; it stays null until the first option
        /// is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager on first use and wires it to
        /// StartTagHelperWritingScope/EndTagHelperWritingScope, so each tag helper's child content
        /// can be captured into its own buffer instead of going straight to the response.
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
        /// <summary>
        /// One field reused for every option element; CreateTagHelper replaces it before each use,
        /// so it only ever holds the most recent option's helper.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page top to bottom; the order of WriteLiteral and tag-helper calls is
        /// the order of the HTML, so moving a block moves it in the output.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
// The metric placeholders (metricTotal, metricEligible, metricExcluded, metricNoPhotos) start as a
// dash, and renderPreview in the script fills them; the script reaches these and the other
// elements below through their ids.
WriteLiteral("<h1>Configuração · Publicação WooCommerce</h1>\n<div class=\"wizard\"><a href=\"/Setup/Phc\">1. PHC</a><a href=\"/Setup/WooCommerce\">2. WooCommerce</a><a href=\"/Setup/Rules\">3. Regras</a><a href=\"/Products\">4. Produtos</a><a href=\"/Setup/AutoSync\">5. Sincronizar</a></div>\n\n<div class=\"card\">\n  <p><strong>Escolhe exatamente o que pode ser publicado no WooCommerce.</strong></p>\n  <p class=\"muted\">Estas regras não alteram o PHC. Servem como filtro de publicação: categorias, etiquetas e fotografias. Em modo “Só selecionadas”, novas categorias/etiquetas ficam de fora até serem aprovadas aqui.</p>\n  <div class=\"publication-metrics\">\n    <div><span>Total catálogo</span><strong id=\"metricTotal\">—</strong></div>\n    <div><span>Sincronizam</span><strong id=\"metricEligible\">—</strong></div>\n    <div><span>Excluídos</span><strong id=\"metricExcluded\">—</strong></div>\n    <div><span>Sem fotografia</span><strong id=\"metricNoPhotos\">—</strong></div>\n  </div>\n</div>\n\n<div class=\"card publication-section\">\n  <div class=\"publication-");
// Opens the category mode select. It is plain markup with no select tag helper, so no option is
// marked selected on the server; init sets categoryMode.value from the saved rules.
WriteLiteral("section-head\">\n    <div><h2>Categorias</h2><p class=\"muted\">Família → Sub-família do PHC.</p></div>\n    <select id=\"categoryMode\" class=\"publication-mode\">");
            // Pushes a new context for an option with both start and end tags. The async lambda is
            // the option's child content, which only runs when the output content is requested
            // below.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "975191c91f587baf7fc1e65fd02644e0d626c5098ff59ab96369a53e33a5982c4625", async() => {
                WriteLiteral("Todas — inclui novas automaticamente");
            }
            );
            // Attaches a new OptionTagHelper to this option and gives it the value from the shared
            // attribute.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            // Registers value="0" as a tag-helper attribute, so the rendered option still carries
            // it in its output.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper has replaced the content, the child-content lambda is run here to
            // produce the option's text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished option to the page, then End pops back to the enclosing context;
            // skipping End would leave the next Begin nested inside this option.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Same sequence for the manual-approval option, using value "1".
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "975191c91f587baf7fc1e65fd02644e0d626c5098ff59ab96369a53e33a5982c5788", async() => {
                WriteLiteral("Só selecionadas — aprovação manual");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
// Closes the category select and writes the tag section. Its tag select repeats the same
// two-option pattern, and the includeUntagged checkbox is the one tag control that
// updateControlStates never disables.
WriteLiteral("</select>\n  </div>\n  <div class=\"publication-tools\"><button id=\"categoryAll\" class=\"btn secondary\" type=\"button\">Selecionar tudo</button><button id=\"categoryNone\" class=\"btn secondary\" type=\"button\">Desmarcar tudo</button></div>\n  <div id=\"categoryTree\" class=\"publication-tree\"></div>\n</div>\n\n<div class=\"card publication-section\">\n  <div class=\"publication-section-head\">\n    <div><h2>Etiquetas / Estação Ano</h2><p class=\"muted\">Em modo manual, só os produtos com pelo menos uma etiqueta selecionada podem publicar e só essas etiquetas são enviadas ao WooCommerce.</p></div>\n    <select id=\"tagMode\" class=\"publication-mode\">");
            // Tag mode options, built exactly like the category ones and reusing the same two
            // static value attributes.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "975191c91f587baf7fc1e65fd02644e0d626c5098ff59ab96369a53e33a5982c7636", async() => {
                WriteLiteral("Todas — inclui novas automaticamente");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "975191c91f587baf7fc1e65fd02644e0d626c5098ff59ab96369a53e33a5982c8799", async() => {
                WriteLiteral("Só selecionadas — aprovação manual");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
// None of the photo radios (values 0, 1, 2) is checked in the markup. init checks the one whose
// value equals rules.photoPolicy, and rulesPayload sends 0 whenever no radio is checked.
WriteLiteral("</select>\n  </div>\n  <div class=\"publication-tools\"><button id=\"tagAll\" class=\"btn secondary\" type=\"button\">Selecionar tudo</button><button id=\"tagNone\" class=\"btn secondary\" type=\"button\">Desmarcar tudo</button></div>\n  <label class=\"publication-inline-check\"><input id=\"includeUntagged\" type=\"checkbox\" /> Permitir produtos sem etiqueta</label>\n  <div id=\"tagList\" class=\"publication-tags\"></div>\n</div>\n\n<div class=\"card publication-section\">\n  <h2>Fotografias</h2>\n  <p class=\"muted\">Define se a fotografia é obrigatória para o produto poder sincronizar.</p>\n  <div class=\"publication-photo-options\">\n    <label><input type=\"radio\" name=\"photoPolicy\" value=\"0\" /> Permitir produtos sem fotografia</label>\n    <label><input type=\"radio\" name=\"photoPolicy\" value=\"1\" /> Exigir pelo menos uma fotografia</label>\n    <label><input type=\"radio\" name=\"photoPolicy\" value=\"2\" /> Exigir fotografia em todas as cores <span class=\"badge\">mais seguro</span></label>\n  </div>\n</div>\n\n<div class=\"card publication-section\">\n  <h2>Pré");
// The preview counts come from the server. The three reason counters can add up to more than the
// excluded total, because one product may fail several rules.
WriteLiteral(@"-visualização</h2>
  <div id=""previewText"" class=""publication-preview-text"">A calcular…</div>
  <div class=""publication-reasons"">
    <span id=""reasonCategory"">Categorias: —</span>
    <span id=""reasonTag"">Etiquetas: —</span>
    <span id=""reasonPhoto"">Fotografias: —</span>
  </div>
  <p class=""muted small"">Os motivos podem sobrepor-se: um produto pode estar excluído por mais de uma regra.</p>
  <div class=""actions""><button id=""save"" class=""btn"" type=""button"">Guardar regras de publicação</button><a class=""btn secondary"" href=""/Setup/DryRun"">Seguinte · Dry Run</a></div>
  <div id=""msg""></div>
</div>

");
            // Registers the "Scripts" section; its content is written only where the layout
            // renders that section, after the markup above, so the script can look up the elements
            // by id.
            DefineSection("Scripts", async() => {
                // init fills the form from the saved rules. A missing mode becomes 0, and
                // includeUntagged is checked unless the saved flag is exactly false. In mode 0 the
                // selection is every key currently in the catalogue rather than the saved list.
                // For example, with categoryMode undefined and three sub-families, all three keys
                // end up selected.
                WriteLiteral("<script>\nlet state=null;\nlet selectedCategoryKeys=new Set();\nlet selectedTags=new Set();\nlet previewTimer=null;\n\nasync function init(){\n  try{\n    state=await ds.get(\'/api/publication/state\');\n    const rules=state.rules||{};\n    categoryMode.value=String(rules.categoryMode??0);\n    tagMode.value=String(rules.tagMode??0);\n    includeUntagged.checked=rules.includeProductsWithoutTags!==false;\n    const currentCategoryKeys=(state.categories||[]).flatMap(f=>(f.items||[]).map(x=>x.key));\n    const currentTags=(state.tags||[]).map(x=>x.tag);\n    selectedCategoryKeys=new Set((rules.categoryMode??0)===0?currentCategoryKeys:(rules.selectedCategoryKeys||[]));\n    selectedTags=new Set((rules.tagMode??0)===0?currentTags:(rules.selectedTags||[]));\n    const photo=Number(rules.photoPolicy??0);\n    const photoRadio=document.querySelector(`input[name=\"photoPolicy\"][value=\"${photo}\"]`);\n    if(photoRadio)photoRadio.check");
                // Rendering runs in a set order: the checkbox lists must exist before
                // updateControlStates can disable them. Any load failure is shown in the msg
                // element, and the page stays empty.
                WriteLiteral(@"ed=true;
    renderCategories();renderTags();updateControlStates();renderPreview(state.preview);
  }catch(e){ds.msg(msg,e.message,false)}
}

function renderCategories(){
  categoryTree.innerHTML=(state.categories||[]).map((family,fi)=>{
    const items=family.items||[];
    const itemHtml=items.map(item=>{
      const key=encodeURIComponent(item.key);
      const label=item.subFamily?item.subFamily:'Sem sub-família';
      return `<label class=""publication-leaf""><input class=""category-leaf"" data-key=""${key}"" data-family=""${fi}"" type=""checkbox"" ${selectedCategoryKeys.has(item.key)?'checked':''}/> <span>${esc(label)}</span><small>${item.productCount} produto(s)</small></label>`;
    }).join('');
    return `<div class=""publication-family""><label class=""publication-family-head""><input class=""category-family"" data-family=""${fi}"" type=""checkbox""/> <strong>${esc(family.family)}</strong><small>${family.productCount} produto(s)</small></label><div class=""publication-subtree"">${itemHtml}</div></div>`;
  }).join('')||'<p class=""muted"">Execute um Dry Run para carregar as ca");
                // Keys go into data attributes through encodeURIComponent and are decoded on
                // change, so any key text survives the attribute. A family checkbox toggles every
                // leaf with the same family index, then the parent states are recomputed and a
                // preview is scheduled.
                WriteLiteral(@"tegorias atuais.</p>';
  document.querySelectorAll('.category-leaf').forEach(el=>el.addEventListener('change',e=>{const key=decodeURIComponent(e.target.dataset.key);e.target.checked?selectedCategoryKeys.add(key):selectedCategoryKeys.delete(key);syncFamilyChecks();schedulePreview()}));
  document.querySelectorAll('.category-family').forEach(el=>el.addEventListener('change',e=>{const fi=e.target.dataset.family;document.querySelectorAll(`.category-leaf[data-family=""${fi}""]`).forEach(child=>{child.checked=e.target.checked;const key=decodeURIComponent(child.dataset.key);e.target.checked?selectedCategoryKeys.add(key):selectedCategoryKeys.delete(key)});syncFamilyChecks();schedulePreview()}));
  syncFamilyChecks();
}

function syncFamilyChecks(){
  document.querySelectorAll('.category-family').forEach(parent=>{const children=[...document.querySelectorAll(`.category-leaf[data-family=""${parent.dataset.family}""]`)];const checked=children.filter(x=>x.checked).length;parent.checked");
                // A family box is checked only when it has at least one leaf and all of its leaves
                // are checked; it is indeterminate when some but not all are checked. For example,
                // two of three leaves checked gives unchecked and indeterminate, and a family with
                // no leaves stays unchecked.
                WriteLiteral(@"=children.length>0&&checked===children.length;parent.indeterminate=checked>0&&checked<children.length});
}

function renderTags(){
  tagList.innerHTML=(state.tags||[]).map(item=>`<label class=""publication-tag""><input class=""tag-check"" data-tag=""${encodeURIComponent(item.tag)}"" type=""checkbox"" ${selectedTags.has(item.tag)?'checked':''}/> <span>${esc(item.tag)}</span><small>${item.productCount}</small></label>`).join('')||'<p class=""muted"">Sem etiquetas no catálogo atual.</p>';
  document.querySelectorAll('.tag-check').forEach(el=>el.addEventListener('change',e=>{const tag=decodeURIComponent(e.target.dataset.tag);e.target.checked?selectedTags.add(tag):selectedTags.delete(tag);schedulePreview()}));
}

function updateControlStates(){
  const categoryCustom=Number(categoryMode.value)===1;
  const tagCustom=Number(tagMode.value)===1;
  document.querySelectorAll('.category-leaf,.category-family').forEach(x=>x.disabled=!categoryCustom);
  categoryAll.disabled=categoryNone.disabled=!categor");
                // schedulePreview clears any pending timer before setting a new one, so a burst of
                // changes within 180 ms sends a single preview request. renderPreview ignores a
                // null result, and a failed request only shows a message.
                WriteLiteral(@"yCustom;
  document.querySelectorAll('.tag-check').forEach(x=>x.disabled=!tagCustom);
  tagAll.disabled=tagNone.disabled=!tagCustom;
  includeUntagged.disabled=false;
}

function rulesPayload(){
  return {
    categoryMode:Number(categoryMode.value),
    selectedCategoryKeys:[...selectedCategoryKeys],
    tagMode:Number(tagMode.value),
    selectedTags:[...selectedTags],
    includeProductsWithoutTags:includeUntagged.checked,
    photoPolicy:Number(document.querySelector('input[name=""photoPolicy""]:checked')?.value??0)
  };
}

function schedulePreview(){clearTimeout(previewTimer);previewTimer=setTimeout(refreshPreview,180)}
async function refreshPreview(){try{renderPreview(await ds.post('/api/publication/preview',rulesPayload()))}catch(e){ds.msg(msg,e.message,false)}}
function renderPreview(p){if(!p)return;metricTotal.textContent=p.totalProducts;metricEligible.textContent=p.eligibleProducts;metricExcluded.textContent=p.excludedProducts;metricNoPhotos.textContent=p.productsWithoutPhotos;previewText.innerHTML=`<strong>${p.eligibleProducts}</strong> de <strong>${p.t");
                // Switching a mode to 1 while its Set is empty first selects every current key or
                // tag, so turning on manual mode does not exclude the whole catalogue at once.
                // Re-rendering then reapplies the checked and disabled states.
                WriteLiteral("otalProducts}</strong> produto(s) ficam elegíveis para sincronizar com o WooCommerce. <strong>${p.excludedProducts}</strong> ficam excluídos pelas regras atuais.`;reasonCategory.textContent=`Categorias: ${p.excludedByCategory} excluído(s)`;reasonTag.textContent=`Etiquetas: ${p.excludedByTag} excluído(s)`;reasonPhoto.textContent=`Fotografias: ${p.excludedByPhotos} excluído(s)`}\n\ncategoryMode.onchange=()=>{if(Number(categoryMode.value)===1&&selectedCategoryKeys.size===0)(state.categories||[]).flatMap(f=>f.items||[]).forEach(x=>selectedCategoryKeys.add(x.key));renderCategories();updateControlStates();schedulePreview()};\ntagMode.onchange=()=>{if(Number(tagMode.value)===1&&selectedTags.size===0)(state.tags||[]).forEach(x=>selectedTags.add(x.tag));renderTags();updateControlStates();schedulePreview()};\ncategoryAll.onclick=()=>{selectedCategoryKeys=new Set((state.categories||[]).flatMap(f=>(f.items||[]).map(x=>");
                // Save posts the same payload that the preview uses and shows the preview that
                // comes back. esc turns null into an empty string and escapes the five
                // HTML-special characters before names are put into innerHTML. init runs once,
                // after all handlers are attached.
                WriteLiteral(@"x.key)));renderCategories();updateControlStates();schedulePreview()};
categoryNone.onclick=()=>{selectedCategoryKeys.clear();renderCategories();updateControlStates();schedulePreview()};
tagAll.onclick=()=>{selectedTags=new Set((state.tags||[]).map(x=>x.tag));renderTags();updateControlStates();schedulePreview()};
tagNone.onclick=()=>{selectedTags.clear();renderTags();updateControlStates();schedulePreview()};
includeUntagged.onchange=schedulePreview;
document.querySelectorAll('input[name=""photoPolicy""]').forEach(x=>x.addEventListener('change',schedulePreview));
save.onclick=async()=>{try{const r=await ds.post('/api/publication/rules',rulesPayload());renderPreview(r.preview);ds.msg(msg,'Regras de publicação guardadas. O próximo Dry Run já usa estas regras.')}catch(e){ds.msg(msg,e.message,false)}};
function esc(s){return String(s??'').replace(/[&<>""']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c]))}
init();
</script>");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the page activator through RazorInject; default! only silences null warnings
        /// until that happens.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Setup_Publication> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data to the typed dictionary; it is null when PageContext
        /// is null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_Publication> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_Publication>)PageContext?.ViewData;
        /// <summary>
        /// The page serves as its own model, read through ViewData, so this needs PageContext to be
        /// set first.
        /// </summary>
        public Pages_Setup_Publication Model => ViewData.Model;
    }
}
#pragma warning restore 1591

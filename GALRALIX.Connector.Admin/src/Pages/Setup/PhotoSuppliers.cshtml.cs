/*
 * Renders the photo-supplier settings page. ExecuteAsync writes a heading, two navigation links
 * and a card that holds placeholder text, then registers a Scripts section that loads
 * supplier-photos.js and calls supplierPhotos.showSettings(). The page passes no server data into
 * the markup; the only dynamic value is the script's version query. The injected helper properties
 * are filled in by the framework through their inject attribute before rendering.
 */
#pragma warning disable 1591

namespace GALRALIX.Connector.Admin.Pages.Setup
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using GALRALIX.Connector.Admin.Infrastructure;
    // Shell page. The supplier list replaces the "A carregar fornecedores…" placeholder once
    // supplierPhotos.showSettings() runs.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Setup/PhotoSuppliers.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Setup_PhotoSuppliers : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The card with id supplier-settings-body holds the placeholder text. The two buttons
            // link to the product management view and to the list of products missing photos.
            WriteLiteral("<h1>Fornecedores de fotos online</h1>\n<p class=\"muted\">Configura o nome, as marcas e o link de pesquisa de cada fornecedor. Para procurar e importar fotografias, abre a ficha do produto.</p>\n<div class=\"actions\"><a class=\"btn secondary\" href=\"/Products?view=management\">Gestão de Produtos</a><a class=\"btn secondary\" href=\"/Photos\">Produtos com fotos em falta</a></div>\n<div class=\"card\" id=\"supplier-settings-body\" style=\"margin-top:16px\">A carregar fornecedores…</div>\n");
            // DefineSection only registers this callback; its markup appears wherever the layout
            // renders the Scripts section, not at this point in the page.
            DefineSection("Scripts", async() => {
                WriteLiteral("\n<script");
                // Starts the src attribute. The last argument, 2, matches the two
                // WriteAttributeValue calls that follow, which together make up the URL.
                BeginWriteAttribute("src", " src=\"", 503, "\"", 609, 2);
                // The "v" query value changes the script URL, so browsers fetch the new file
                // instead of a cached copy.
                WriteAttributeValue("", 509, "/_content/GALRALIX.Connector.Admin/js/supplier-photos.js?v=", 509, 53, true);
                // false marks this piece as a value rather than literal markup, so it is
                // HTML-encoded when written.
                WriteAttributeValue("", 562, AssetVersion.Value, 562, 47, false);
                // Writes the closing quote of src; the tag's closing bracket comes in the next
                // literal.
                EndWriteAttribute();
                // The inline call must follow the script tag. Otherwise supplierPhotos is not yet
                // defined when it runs.
                WriteLiteral(@"></script>
<script>supplierPhotos.showSettings();</script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers here and below are available to the page, though ExecuteAsync uses
        /// none of them.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Setup_PhotoSuppliers> Html { get; private set; } = default!;
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_PhotoSuppliers> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Setup_PhotoSuppliers>)PageContext?.ViewData;
        /// <summary>
        /// Reads through ViewData, so it needs PageContext to be set; the page is its own model
        /// type.
        /// </summary>
        public Pages_Setup_PhotoSuppliers Model => ViewData.Model;
    }
}
#pragma warning restore 1591

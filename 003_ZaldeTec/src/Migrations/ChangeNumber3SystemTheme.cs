/*
 * Rewrites the stored flat theme configuration of every system theme with a fixed JSON document,
 * and can put the previous document back. Two constant JSON texts hold the whole document before
 * and after the change. Up writes the new text and Down writes the old one, each through a raw SQL
 * update, so the two methods undo each other only for rows that still hold one of these texts. The
 * texts are identical except for the key "f49bd094feac5b1527e6efa7", which is true in the old text
 * and false in the new one. Only row data changes; no table or column is altered.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251211092111_ChangeNumber3SystemTheme")]
    public partial class ChangeNumber3SystemTheme : Migration
    {
        /// <summary>
        /// Full JSON value that Down restores. It must stay exactly the document system themes held
        /// before Up ran, or rolling back will not return them to that state. The raw string drops
        /// the closing quotes' indentation from each line, so the stored text begins at the opening
        /// brace. The remaining spaces are ordinary JSON whitespace. Because the text is placed
        /// between single quotes in the SQL, it must not contain a single quote, or the statement
        /// will break.
        /// </summary>
        private const string OLD_FLAT_CONFIG = """
        {
                "048c9391a6cc8065a9ad85e5": "center",
                "06886a00c1f6dd0ae522699a": "center",
                "0faf0ca264cd4dc5b7277fef": "rgba(154, 168, 188, 1)",
                "146bd7bc6b480d08c0d05430": "rgba(224, 229, 235, 1)",
                "17b17f7229200c086238b10d": 1,
                "226e51f3c41dee04313e721d": "rgba(67, 81, 101, 1)",
                "2379de554bb17a7b701d4c5a": 14,
                "2ab127fddccaa45038de78ee": "left",
                "2dc53a70cc7ac9166156784f": "rgba(247, 248, 250, 1)",
                "2e7966809761baa0e40486be": "rgba(175, 186, 202, 0.1)",
                "2e97b40e76029863cb7a377f": "rgba(10, 12, 15, 1)",
                "34fd7f8d04bf7df18ba4faf1": "#FFF",
                "4e4b564dc10eaeaa75783d19": 12,
                "51b24bcd16fae21beadc71f2": "PT Root UI, sans-serif",
                "570a1c35ba2b16369a569b5d": "rgba(84, 101, 125, 1)",
                "588f5b2be3a9aa1c1cd0415f": "#FFF",
                "5b06959982f7f58b29153e58": "rgba(224, 229, 235, 1)",
                "5cdf9331c2f35d55f28c4b27": "#000",
                "66f0fc23f4aaaf66640d7f14": true,
                "6cb9b8e75bc09fe79975308b": "#FFF",
                "77e9c29fb79b0234c3e125f7": "#FFF",
                "7e1dc6d7915eb99003fc82b1": "Arial, Helvetica, sans-serif",
                "7efb8abe1c3c41880332e01d": false,
                "88a2abdb5cdde3eb8462f21b": "rgba(10, 12, 15, 1)",
                "9c6b74be2d26936797f006c1": "rgba(10, 12, 15, 1)",
                "a1d4b9ca753a83059432396e": 8,
                "a3a50ef06b7ce68852cd0839": "Ось Y",
                "a5c7b3f7e70cc96e364fd942": "left",
                "b0b50335065d458436e865ee": "PT Root UI, sans-serif",
                "b34bf096ca31373522423c22": "rgba(67, 81, 101, 1)",
                "b587480a83c13da4deaac708": true,
                "b5d182882456df62194aefab": "rgba(26, 196, 60, 1)",
                "b828ef0225ee3434044de592": "rgba(10, 12, 15, 1)",
                "ba31facf8fe7d178dcb86ea7": "Ось X",
                "c53a67abe7c803854eb36939": "rgba(10, 12, 15, 1)",
                "cbd8ebf41cb47b41b6bbe49d": "rgba(10, 12, 15, 1)",
                "ce4c47a320d3a0b18a86f111": false,
                "cec68abca34f3380c4bc7823": "rgba(67, 81, 101, 1)",
                "d516fa73af21bc017c003103": [
                    "rgba(87, 162, 255, 1)",
                    "rgba(26, 196, 60, 1)",
                    "rgba(229, 123, 53, 1)",
                    "rgba(242, 94, 136, 1)",
                    "rgba(255, 207, 87, 1)",
                    "rgba(34, 191, 149, 1)",
                    "rgba(242, 94, 193, 1)",
                    "rgba(126, 94, 242, 1)",
                    "rgba(84, 101, 125, 1)"
                ],
                "e0f5d9a7820646a10d63854d": false,
                "e1910d9069d0d27d372be6e6": true,
                "e1ba264f660424fd63898af8": 12,
                "e801a01ae0b6ef0fc903aeee": "PT Root UI, sans-serif",
                "ec44413d4248db101dee9fd9": true,
                "edf566e86cadbb5f914beed2": "#FFF",
                "ef4351912bd563734f6793f2": false,
                "f2cefb9c864908d4a03ee0e6": 14,
                "f30f94cd23617f0dbc6426e3": "rgba(242, 247, 248, 1)",
                "f3d815149f8aed8cfa069805": false,
                "f43bb0c911dc3ea0f50ffce9": 13,
                "f49bd094feac5b1527e6efa7": true,
                "feb5ecff45c92af0d2049ff9": 16
            }
        """;

        /// <summary>
        /// Full JSON value that Up writes. It repeats every key of the old document rather than
        /// patching one entry. Editing any other value here therefore changes that value for all
        /// system themes. The same single-quote rule applies, and the text must remain valid JSON.
        /// </summary>
        private const string NEW_FLAT_CONFIG = """
        {
                "048c9391a6cc8065a9ad85e5": "center",
                "06886a00c1f6dd0ae522699a": "center",
                "0faf0ca264cd4dc5b7277fef": "rgba(154, 168, 188, 1)",
                "146bd7bc6b480d08c0d05430": "rgba(224, 229, 235, 1)",
                "17b17f7229200c086238b10d": 1,
                "226e51f3c41dee04313e721d": "rgba(67, 81, 101, 1)",
                "2379de554bb17a7b701d4c5a": 14,
                "2ab127fddccaa45038de78ee": "left",
                "2dc53a70cc7ac9166156784f": "rgba(247, 248, 250, 1)",
                "2e7966809761baa0e40486be": "rgba(175, 186, 202, 0.1)",
                "2e97b40e76029863cb7a377f": "rgba(10, 12, 15, 1)",
                "34fd7f8d04bf7df18ba4faf1": "#FFF",
                "4e4b564dc10eaeaa75783d19": 12,
                "51b24bcd16fae21beadc71f2": "PT Root UI, sans-serif",
                "570a1c35ba2b16369a569b5d": "rgba(84, 101, 125, 1)",
                "588f5b2be3a9aa1c1cd0415f": "#FFF",
                "5b06959982f7f58b29153e58": "rgba(224, 229, 235, 1)",
                "5cdf9331c2f35d55f28c4b27": "#000",
                "66f0fc23f4aaaf66640d7f14": true,
                "6cb9b8e75bc09fe79975308b": "#FFF",
                "77e9c29fb79b0234c3e125f7": "#FFF",
                "7e1dc6d7915eb99003fc82b1": "Arial, Helvetica, sans-serif",
                "7efb8abe1c3c41880332e01d": false,
                "88a2abdb5cdde3eb8462f21b": "rgba(10, 12, 15, 1)",
                "9c6b74be2d26936797f006c1": "rgba(10, 12, 15, 1)",
                "a1d4b9ca753a83059432396e": 8,
                "a3a50ef06b7ce68852cd0839": "Ось Y",
                "a5c7b3f7e70cc96e364fd942": "left",
                "b0b50335065d458436e865ee": "PT Root UI, sans-serif",
                "b34bf096ca31373522423c22": "rgba(67, 81, 101, 1)",
                "b587480a83c13da4deaac708": true,
                "b5d182882456df62194aefab": "rgba(26, 196, 60, 1)",
                "b828ef0225ee3434044de592": "rgba(10, 12, 15, 1)",
                "ba31facf8fe7d178dcb86ea7": "Ось X",
                "c53a67abe7c803854eb36939": "rgba(10, 12, 15, 1)",
                "cbd8ebf41cb47b41b6bbe49d": "rgba(10, 12, 15, 1)",
                "ce4c47a320d3a0b18a86f111": false,
                "cec68abca34f3380c4bc7823": "rgba(67, 81, 101, 1)",
                "d516fa73af21bc017c003103": [
                    "rgba(87, 162, 255, 1)",
                    "rgba(26, 196, 60, 1)",
                    "rgba(229, 123, 53, 1)",
                    "rgba(242, 94, 136, 1)",
                    "rgba(255, 207, 87, 1)",
                    "rgba(34, 191, 149, 1)",
                    "rgba(242, 94, 193, 1)",
                    "rgba(126, 94, 242, 1)",
                    "rgba(84, 101, 125, 1)"
                ],
                "e0f5d9a7820646a10d63854d": false,
                "e1910d9069d0d27d372be6e6": true,
                "e1ba264f660424fd63898af8": 12,
                "e801a01ae0b6ef0fc903aeee": "PT Root UI, sans-serif",
                "ec44413d4248db101dee9fd9": true,
                "edf566e86cadbb5f914beed2": "#FFF",
                "ef4351912bd563734f6793f2": false,
                "f2cefb9c864908d4a03ee0e6": 14,
                "f30f94cd23617f0dbc6426e3": "rgba(242, 247, 248, 1)",
                "f3d815149f8aed8cfa069805": false,
                "f43bb0c911dc3ea0f50ffce9": 13,
                "f49bd094feac5b1527e6efa7": false,
                "feb5ecff45c92af0d2049ff9": 16
            }
        """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Replaces the whole column value instead of merging into it, so any earlier changes
            // to a system theme's config are overwritten by this document. Rows whose IsSystem is
            // false are left alone. If no system theme exists, the statement changes nothing and
            // still succeeds. The double-quoted identifiers must match the table and column names
            // exactly, including case.
            migrationBuilder.Sql($"""
                update "Themes" set "FlatConfigs" = '{NEW_FLAT_CONFIG}' where "IsSystem" = true;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Writes the old constant back to every system theme rather than whatever each row
            // held before Up ran. A row edited after Up therefore ends up with the old default
            // document, and its edits are lost.
            migrationBuilder.Sql($"""
                update "Themes" set "FlatConfigs" = '{OLD_FLAT_CONFIG}' where "IsSystem" = true;
                """);
        }
    }
}

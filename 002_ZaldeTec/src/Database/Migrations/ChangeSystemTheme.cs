/*
 * Rewrites every row of the Themes table whose IsSystem flag is true, using raw SQL instead of a
 * schema change. Up gives those rows the name from the context's system theme record and stores
 * NEW_FLAT_CONFIG and NEW_VISUALIZATIONS in the FlatConfigs and Visualizations columns. Down puts
 * back OLD_SYSTEM_THEME_NAME and OLD_FLAT_CONFIG and writes empty text to Visualizations. Both
 * directions join three UPDATE statements into one string and pass it to MigrationBuilder.Sql, so
 * the JSON reaches the database exactly as it is written in the constants, whitespace included.
 * Only data in existing columns changes, and no table or column is added or dropped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814, MA0110

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20250715222956_ChangeSystemTheme")]
public partial class ChangeSystemTheme : Migration
{
    /// <summary>
    /// Name that Down gives back to system themes. Down writes this literal rather than a value
    /// saved from the rows, so it has to match what those rows held before Up ran.
    /// </summary>
    private const string OLD_SYSTEM_THEME_NAME = "Тема по умолчанию";

    /// <summary>
    /// Flat configuration that Down restores, kept as a single-line regular string with
    /// backslash-escaped quotes. It goes into SQL between single quotes with no escaping, so no
    /// value in it may contain an apostrophe. Compared with NEW_FLAT_CONFIG it lacks the keys
    /// 570a1c35ba2b16369a569b5d and 9c6b74be2d26936797f006c1, and its array under
    /// d516fa73af21bc017c003103 has ten colours instead of nine. Because Down replaces the whole
    /// column, restoring it removes those two keys from system rows.
    /// </summary>
    private const string OLD_FLAT_CONFIG = "{\"048c9391a6cc8065a9ad85e5\": \"center\", \"06886a00c1f6dd0ae522699a\": \"center\", \"0faf0ca264cd4dc5b7277fef\": \"#000\", \"146bd7bc6b480d08c0d05430\": \"#a9a9a9\", \"17b17f7229200c086238b10d\": 1, \"226e51f3c41dee04313e721d\": \"#666666\", \"2379de554bb17a7b701d4c5a\": 14, \"2ab127fddccaa45038de78ee\": \"left\", \"2dc53a70cc7ac9166156784f\": \"rgba(240, 240, 240, 0.47)\", \"2e7966809761baa0e40486be\": \"#d2d2d2\", \"2e97b40e76029863cb7a377f\": \"#000\", \"34fd7f8d04bf7df18ba4faf1\": \"#FFF\", \"4e4b564dc10eaeaa75783d19\": 11, \"51b24bcd16fae21beadc71f2\": \"Arial, Helvetica, sans-serif\", \"588f5b2be3a9aa1c1cd0415f\": \"#FFF\", \"5b06959982f7f58b29153e58\": \"rgba(0, 0, 0,.2)\", \"5cdf9331c2f35d55f28c4b27\": \"#000\", \"66f0fc23f4aaaf66640d7f14\": true, \"6cb9b8e75bc09fe79975308b\": \"#FFF\", \"77e9c29fb79b0234c3e125f7\": \"#FFF\", \"7e1dc6d7915eb99003fc82b1\": \"Arial, Helvetica, sans-serif\", \"7efb8abe1c3c41880332e01d\": false, \"88a2abdb5cdde3eb8462f21b\": \"#000\", \"a1d4b9ca753a83059432396e\": 0, \"a3a50ef06b7ce68852cd0839\": \"\", \"a5c7b3f7e70cc96e364fd942\": \"left\", \"b0b50335065d458436e865ee\": \"Arial, Helvetica, sans-serif\", \"b34bf096ca31373522423c22\": \"#666666\", \"b587480a83c13da4deaac708\": false, \"b5d182882456df62194aefab\": \"#009844\", \"b828ef0225ee3434044de592\": \"#000\", \"c53a67abe7c803854eb36939\": \"#000\", \"cbd8ebf41cb47b41b6bbe49d\": \"#000\", \"ce4c47a320d3a0b18a86f111\": false, \"cec68abca34f3380c4bc7823\": \"#000\", \"d516fa73af21bc017c003103\": [\"#7cb5ec\", \"#434348\", \"#90ed7d\", \"#f7a35c\", \"#8085e9\", \"#f15c80\", \"#e4d354\", \"#2b908f\", \"#f45b5b\", \"#91e8e1\"], \"e0f5d9a7820646a10d63854d\": false, \"e1910d9069d0d27d372be6e6\": false, \"e1ba264f660424fd63898af8\": 11, \"e801a01ae0b6ef0fc903aeee\": \"Arial, Helvetica, sans-serif\", \"ec44413d4248db101dee9fd9\": false, \"edf566e86cadbb5f914beed2\": \"#FFF\", \"ef4351912bd563734f6793f2\": false, \"f2cefb9c864908d4a03ee0e6\": 14, \"f30f94cd23617f0dbc6426e3\": \"#FFF\", \"f3d815149f8aed8cfa069805\": false, \"f43bb0c911dc3ea0f50ffce9\": 16, \"f49bd094feac5b1527e6efa7\": false, \"feb5ecff45c92af0d2049ff9\": 16}";

    /// <summary>
    /// Flat configuration that Up writes, held in a verbatim string where each doubled quote stands
    /// for one quote. Its line breaks and indentation are stored in the column exactly as they
    /// appear here. It has every key of OLD_FLAT_CONFIG plus two more, and many of its colours move
    /// from hex to rgba() notation, for example #000 becoming rgba(10, 12, 15, 1). Like the old
    /// value, it is inserted between single quotes without escaping, so any value added here must
    /// not contain an apostrophe.
    /// </summary>
    private const string NEW_FLAT_CONFIG = @"{
    ""048c9391a6cc8065a9ad85e5"": ""center"",
    ""06886a00c1f6dd0ae522699a"": ""center"",
    ""0faf0ca264cd4dc5b7277fef"": ""rgba(154, 168, 188, 1)"",
    ""146bd7bc6b480d08c0d05430"": ""rgba(224, 229, 235, 1)"",
    ""17b17f7229200c086238b10d"": 1,
    ""226e51f3c41dee04313e721d"": ""rgba(67, 81, 101, 1)"",
    ""2379de554bb17a7b701d4c5a"": 14,
    ""2ab127fddccaa45038de78ee"": ""left"",
    ""2dc53a70cc7ac9166156784f"": ""rgba(247, 248, 250, 1)"",
    ""2e7966809761baa0e40486be"": ""rgba(175, 186, 202, 0.1)"",
    ""2e97b40e76029863cb7a377f"": ""rgba(10, 12, 15, 1)"",
    ""34fd7f8d04bf7df18ba4faf1"": ""#FFF"",
    ""4e4b564dc10eaeaa75783d19"": 12,
    ""51b24bcd16fae21beadc71f2"": ""PT Root UI, sans-serif"",
    ""570a1c35ba2b16369a569b5d"": ""rgba(84, 101, 125, 1)"",
    ""588f5b2be3a9aa1c1cd0415f"": ""#FFF"",
    ""5b06959982f7f58b29153e58"": ""rgba(224, 229, 235, 1)"",
    ""5cdf9331c2f35d55f28c4b27"": ""#000"",
    ""66f0fc23f4aaaf66640d7f14"": true,
    ""6cb9b8e75bc09fe79975308b"": ""#FFF"",
    ""77e9c29fb79b0234c3e125f7"": ""#FFF"",
    ""7e1dc6d7915eb99003fc82b1"": ""Arial, Helvetica, sans-serif"",
    ""7efb8abe1c3c41880332e01d"": false,
    ""88a2abdb5cdde3eb8462f21b"": ""rgba(10, 12, 15, 1)"",
    ""9c6b74be2d26936797f006c1"": ""rgba(10, 12, 15, 1)"",
    ""a1d4b9ca753a83059432396e"": 8,
    ""a3a50ef06b7ce68852cd0839"": """",
    ""a5c7b3f7e70cc96e364fd942"": ""left"",
    ""b0b50335065d458436e865ee"": ""PT Root UI, sans-serif"",
    ""b34bf096ca31373522423c22"": ""rgba(67, 81, 101, 1)"",
    ""b587480a83c13da4deaac708"": true,
    ""b5d182882456df62194aefab"": ""rgba(87, 162, 255, 1)"",
    ""b828ef0225ee3434044de592"": ""rgba(10, 12, 15, 1)"",
    ""c53a67abe7c803854eb36939"": ""rgba(10, 12, 15, 1)"",
    ""cbd8ebf41cb47b41b6bbe49d"": ""rgba(10, 12, 15, 1)"",
    ""ce4c47a320d3a0b18a86f111"": false,
    ""cec68abca34f3380c4bc7823"": ""rgba(67, 81, 101, 1)"",
    ""d516fa73af21bc017c003103"": [
      ""rgba(87, 162, 255, 1)"",
      ""rgba(26, 196, 60, 1)"",
      ""rgba(229, 123, 53, 1)"",
      ""rgba(242, 94, 136, 1)"",
      ""rgba(255, 207, 87, 1)"",
      ""rgba(34, 191, 149, 1)"",
      ""rgba(242, 94, 193, 1)"",
      ""rgba(126, 94, 242, 1)"",
      ""rgba(84, 101, 125, 1)""
    ],
    ""e0f5d9a7820646a10d63854d"": false,
    ""e1910d9069d0d27d372be6e6"": true,
    ""e1ba264f660424fd63898af8"": 12,
    ""e801a01ae0b6ef0fc903aeee"": ""PT Root UI, sans-serif"",
    ""ec44413d4248db101dee9fd9"": true,
    ""edf566e86cadbb5f914beed2"": ""#FFF"",
    ""ef4351912bd563734f6793f2"": true,
    ""f2cefb9c864908d4a03ee0e6"": 14,
    ""f30f94cd23617f0dbc6426e3"": ""rgba(242, 247, 248, 1)"",
    ""f3d815149f8aed8cfa069805"": true,
    ""f43bb0c911dc3ea0f50ffce9"": 13,
    ""f49bd094feac5b1527e6efa7"": true,
    ""feb5ecff45c92af0d2049ff9"": 16
  }";
    /// <summary>
    /// Visualization settings that Up writes to the Visualizations column. It is a JSON object
    /// whose keys are integers written as strings, with gaps between them (11 is followed by 13),
    /// and each key maps to its own settings object. Several inner keys also appear in
    /// NEW_FLAT_CONFIG. Entry 11 repeats eight flat-config colour keys, and seven keep the same
    /// value; b5d182882456df62194aefab is rgba(46, 133, 255, 1) here but rgba(87, 162, 255, 1) in
    /// the flat config. Entry 17 holds Cyrillic text and no apostrophe, which keeps the unescaped
    /// SQL literal valid.
    /// </summary>
    private const string NEW_VISUALIZATIONS = @"{
    ""1"": {
      ""020e5ffe9db0796fb626fa06"": ""bottom"",
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""6c9cb79e79a2da4c4d33a2c6"": ""center"",
      ""7efb8abe1c3c41880332e01d"": false,
      ""80bd11667f6c363bb4d44dc6"": false,
      ""a1d4b9ca753a83059432396e"": 8,
      ""a73570da44e38bc3a6f6f61b"": ""number_auto_mode"",
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
      ""bb5a51ba2394f4885600e34b"": false
    },
    ""2"": {
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""7efb8abe1c3c41880332e01d"": false,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
      ""bb5a51ba2394f4885600e34b"": false
    },
    ""3"": {
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""360fa6b688bae871280795a7"": false,
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""676c4a6b66be366c183f7ba2"": false,
      ""b6288f3a32b1bcf75a9eafef"": false,
      ""b6bef442269d6a5095398323"": false,
      ""b70e12498350c70f5e9d26b5"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
      ""bb3842e0b37b15784609cdc3"": 30,
      ""bb5a51ba2394f4885600e34b"": false,
      ""da84a6b4a7187495e6eb2a29"": false,
      ""f3ad0d559ffe55a63f346763"": [
        ""rgba(26, 196, 60, 1)"",
        ""rgba(255, 207, 87, 1)"",
        ""rgba(230, 99, 90, 1)""
      ]
    },
    ""4"": {
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""360fa6b688bae871280795a7"": false,
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""44ae2a2c1d06e5c5a9aae55a"": false,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
      ""bb5a51ba2394f4885600e34b"": false,
      ""c1399cfe01ecd5d4148761b3"": ""rgba(154, 168, 188, 1)"",
      ""c57a96f5d96c08dca82c73db"": 0,
      ""f3ad0d559ffe55a63f346763"": [
        ""rgba(26, 196, 60, 1)"",
        ""rgba(255, 207, 87, 1)"",
        ""rgba(230, 99, 90, 1)""
      ]
    },
    ""5"": {
      ""2b8d30de565a53f03c572bac"": 20,
      ""4a700c551405f659a084b762"": 20,
      ""67acb10446968b9219fc5b70"": 20,
      ""b03d4347858db93da27abfad"": true,
      ""b29939e850af0b7c1093e08c"": 40,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
      ""cc1d725d10fd30ff0c9bbf24"": 4,
      ""e2c255233371645af4c78e2c"": 20,
      ""e3da33f60d723c856155e9f9"": ""rgba(10, 12, 15, 1)"",
      ""e4f1f7b145df4f92042e663d"": 12
    },
    ""6"": {
      ""5b06959982f7f58b29153e58"": ""rgba(224, 229, 235, 1)"",
      ""63ef94920d3189d9fad7ce14"": true,
      ""6623b7480ff2fcfd57c9be91"": ""rgba(130, 147, 171, 0.33)"",
      ""8d3c987a44d24e51399d2c63"": ""rgba(130, 147, 171, 0.33)"",
      ""927325011afded7241617a53"": true
    },
    ""7"": {
      ""1c2b15c53f0f13911b3c0978"": 1,
      ""63ef94920d3189d9fad7ce14"": true,
      ""6623b7480ff2fcfd57c9be91"": ""rgba(130, 147, 171, 0.33)"",
      ""8d3c987a44d24e51399d2c63"": ""rgba(130, 147, 171, 0.33)"",
      ""927325011afded7241617a53"": true
    },
    ""8"": {
      ""0a29adcb5eb776884b9ff995"": ""rgba(218, 56, 50, 1)"",
      ""2b8d30de565a53f03c572bac"": 20,
      ""388ddd6f23542377eff85f79"": true,
      ""4a700c551405f659a084b762"": 20,
      ""579db425086d401bf1e34b91"": false,
      ""67acb10446968b9219fc5b70"": 20,
      ""ae72e28d1d4e6ec1fecce519"": 0,
      ""b2242248d1a56f71c9b56e7d"": false,
      ""bb182833b4d67ddf885cd4c3"": false,
      ""bb88755b86492e924b00e527"": ""rgba(10, 12, 15, 1)"",
      ""c9ed0b794964dbd0dce45fed"": ""rgba(10, 12, 15, 1)"",
      ""ca15a11ed04e97f9ffa1b931"": false,
      ""ce3f95f44ed9102d7a1e6414"": ""rgba(10, 12, 15, 1)"",
      ""d74a43ba4d5166dbce344712"": ""rgba(67, 81, 101, 1)"",
      ""e29035ec92db1f7efc74d40a"": ""rgba(10, 12, 15, 1)"",
      ""e2c255233371645af4c78e2c"": 20
    },
    ""9"": {
      ""5d612a4764ae33eaa5fe7665"": ""rgba(247, 248, 250, 1)"",
      ""718e793208d5b57491324654"": false,
      ""99aaeb81a392861271c50a04"": ""rgba(229, 123, 53, 1)"",
      ""e5c54a71c9b952ae255270c5"": ""rgba(87, 162, 255, 1)""
    },
    ""10"": {
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""44ae2a2c1d06e5c5a9aae55a"": true,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
      ""bb5a51ba2394f4885600e34b"": false,
      ""c2d6a238a69da39cd74c3444"": true,
      ""d890182c0c9feeaeeef8e233"": 12,
      ""dc7f7b14ab45b26af0a440ee"": 12,
      ""e3fa0449f5bbfae2a2b4df94"": ""rgba(10, 12, 15, 1)""
    },
    ""11"": {
      ""0faf0ca264cd4dc5b7277fef"": ""rgba(154, 168, 188, 1)"",
      ""146bd7bc6b480d08c0d05430"": ""rgba(224, 229, 235, 1)"",
      ""2e7966809761baa0e40486be"": ""rgba(175, 186, 202, 0.1)"",
      ""2e97b40e76029863cb7a377f"": ""rgba(10, 12, 15, 1)"",
      ""88a2abdb5cdde3eb8462f21b"": ""rgba(10, 12, 15, 1)"",
      ""9c6b74be2d26936797f006c1"": ""rgba(10, 12, 15, 1)"",
      ""b5d182882456df62194aefab"": ""rgba(46, 133, 255, 1)"",
      ""c53a67abe7c803854eb36939"": ""rgba(10, 12, 15, 1)""
    },
    ""13"": {
      ""03bceca5fada4871a16ec92f"": 12,
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
      ""bb5a51ba2394f4885600e34b"": false,
      ""c24022df3cef7bb91071128a"": ""rgba(67, 81, 101, 1)"",
      ""cfca71a945cefc802cefb16c"": true,
      ""e937765e604367e2bdc43316"": false
    },
    ""14"": {
      ""02c29eeca3b89c083e966166"": ""rgba(84, 101, 125, 1)"",
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""215ffb1f042e6539eb1ee61d"": ""rgba(10, 12, 15, 1)"",
      ""2770ec4039872e783d797a4f"": ""rgba(10, 12, 15, 1)"",
      ""2b8d30de565a53f03c572bac"": 20,
      ""2fee44f6d73c89ce958652b4"": 12,
      ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""4a700c551405f659a084b762"": 20,
      ""4ddeada1ac1a1050da2c7896"": ""rgba(10, 12, 15, 1)"",
      ""66ecd3fc059054ac64a53ec4"": ""rgba(10, 12, 15, 1)"",
      ""67acb10446968b9219fc5b70"": 20,
      ""a2a56c21544dfb6d98dcf6bd"": ""rgba(230, 99, 90, 1)"",
      ""a58fb41776c98ef24a691c94"": 12,
      ""a8ab8ab1d331349d616f1627"": 12,
      ""afb31657a18d309c555303a4"": ""rgba(10, 12, 15, 1)"",
      ""bb5a51ba2394f4885600e34b"": false,
      ""e2c255233371645af4c78e2c"": 20,
      ""f4cd63283d489458ca7b518b"": ""rgba(26, 196, 60, 1)""
    },
    ""17"": {
      ""05c6ac581f19ad9825f24bbb"": ""rgba(28, 100, 217, 1)"",
      ""26a95bf8141e42bdccfbd43c"": ""number_auto_mode"",
      ""39597c927cbf1ec91c731622"": ""rgba(46, 133, 255, 1)"",
      ""3d0e344a8a612181ea74fbf3"": ""normal"",
      ""48054de0b50b570a66fa4dc1"": ""rgba(87, 162, 255, 1)"",
      ""551232b106e642418c791d09"": 90,
      ""5590cf9b99409eead5f84051"": true,
      ""74b4a9b6fc28b60fb2f68fcf"": 0,
      ""7c92f1cffa24b8c54a4de96a"": ""Введите текст"",
      ""91e01cb148409cae1b1dc4f4"": 8,
      ""9e6597d3d4d07d0738a78627"": 89,
      ""f01b8b66fe8e785bb9fb8cd6"": false,
      ""f89d8632e7851d0ed61a7d01"": ""rgba(255, 255, 255, 1)""
    },
    ""22"": {
      ""2b8d30de565a53f03c572bac"": 20,
      ""4a700c551405f659a084b762"": 20,
      ""67acb10446968b9219fc5b70"": 20,
      ""e2c255233371645af4c78e2c"": 20
    },
    ""24"": {
      ""2b8d30de565a53f03c572bac"": 20,
      ""40f2cc0dce581357960d32a5"": 12,
      ""43b7234e8132e27e1e234ea1"": ""rgba(130, 147, 171, 0.33)"",
      ""4a700c551405f659a084b762"": 20,
      ""56071e3dfe834c0670e9c8bc"": ""rgba(10, 12, 15, 1)"",
      ""67acb10446968b9219fc5b70"": 20,
      ""8d83310a2c36f85228701a13"": false,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
      ""d8fede16ff5678e46e52b181"": 1,
      ""dc7f7b14ab45b26af0a440ee"": 12,
      ""e2c255233371645af4c78e2c"": 20
    },
    ""28"": {
      ""360fa6b688bae871280795a7"": false,
      ""8a83b32d53fe0f374966829e"": 2,
      ""bfee0b5a14f69134f8b69cf2"": 1,
      ""f3ad0d559ffe55a63f346763"": [
        ""rgba(229, 123, 53, 1)"",
        ""rgba(26, 196, 60, 1)"",
        ""rgba(87, 162, 255, 1)""
      ]
    },
    ""29"": {
      ""23f5a64bb4246212cab70ae3"": ""rgba(87, 162, 255, 1)"",
      ""8676a3f83825289898c2e2ea"": true,
      ""d02ebed4d61e287801828afc"": ""rgba(255, 255, 255, 1)"",
      ""d2aedb0dcfeead734e52202d"": ""Buttons"",
      ""e1df413817980b9e3517d619"": false
    },
    ""30"": {
      ""0a0265bf9c1a2dff388de03e"": ""rgba(10, 12, 15, 1)"",
      ""7e105c5ea7ada82fce8d03a9"": false,
      ""b57eeebbdeaa2a8b48f51980"": false,
      ""b6bef442269d6a5095398323"": false,
      ""c7e82d4080d00cad9217d207"": 12,
      ""e3da33f60d723c856155e9f9"": ""rgba(10, 12, 15, 1)"",
      ""e4f1f7b145df4f92042e663d"": 12
    },
    ""31"": {
      ""05ffc57f5d8d2fd69425ac85"": 12,
      ""2b8d30de565a53f03c572bac"": 20,
      ""3492e7f97c040b8c9118af44"": ""rgba(84, 101, 125, 1)"",
      ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
      ""3f2a624eb5787dc780aedc2b"": 12,
      ""44ae2a2c1d06e5c5a9aae55a"": true,
      ""4a700c551405f659a084b762"": 20,
      ""67acb10446968b9219fc5b70"": 20,
      ""b6bef442269d6a5095398323"": false,
      ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
      ""bb5a51ba2394f4885600e34b"": false,
      ""dc7f7b14ab45b26af0a440ee"": 12,
      ""e2c255233371645af4c78e2c"": 20
    }
  }";

    /// <summary>
    /// Queues the new system theme values as raw SQL. Nothing runs against the database here;
    /// Entity Framework runs the queued operation when this migration is applied.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The string can be const only because every interpolation hole is a constant string, so
        // SystemThemeRecord.THEME_NAME must remain a const. Each statement ends in a semicolon, so
        // joining them without separators still gives three statements. Renaming first does no
        // harm, because the later updates filter on IsSystem rather than on Name. If no row has
        // IsSystem set, all three update zero rows; if several rows do, each gets identical
        // values.
        const string sql = $"""update "Themes" set "Name" = '{DbContext.SystemThemeRecord.THEME_NAME}' where "IsSystem" = true;"""
            + $"""update "Themes" set "FlatConfigs" = '{NEW_FLAT_CONFIG}' where "IsSystem" = true;"""
            + $"""update "Themes" set "Visualizations" = '{NEW_VISUALIZATIONS}' where "IsSystem" = true;""";

        // Registers the three-statement batch as a single SQL operation of this migration.
        migrationBuilder.Sql(sql);

    }

    /// <summary>
    /// Undoes Up by writing fixed earlier values rather than values read from the rows, so any
    /// change made to system themes after Up is overwritten on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Interpolating null adds no text, so the third statement stores the empty string literal
        // '' in Visualizations, not SQL NULL. After a rollback, code that reads that column for
        // system themes gets an empty string. The first two statements write back the old name and
        // the old flat JSON, both inside the same unescaped single quotes that Up uses.
        string sql = $"""update "Themes" set "Name" = '{OLD_SYSTEM_THEME_NAME}' where "IsSystem" = true;"""
            + $"""update "Themes" set "FlatConfigs" = '{OLD_FLAT_CONFIG}' where "IsSystem" = true;"""
            + $"""update "Themes" set "Visualizations" = '{null}' where "IsSystem" = true;""";

        // Registers the rollback batch. As in Up, the three updates run together as one SQL
        // operation, in the order they were joined.
        migrationBuilder.Sql(sql);
    }
}

/*
 * Rewrites the stored settings of every theme row flagged as a system theme, as an Entity
 * Framework Core migration run against PostgreSQL through Npgsql. Up sends one raw SQL batch
 * through MigrationBuilder.Sql, so no model or schema change is made here and the "Themes" table
 * with its "FlatConfigs", "Visualizations" and "IsSystem" columns must already exist. The batch
 * replaces the whole value of both JSON columns with fixed literals instead of merging keys, so
 * anything those columns held on system rows before is lost. Rows whose "IsSystem" is false or
 * null are not touched. Running it again leaves the same rows.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class ChangeNumber2SystemTheme : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The verbatim string turns each doubled quote into one. This gives quoted
            // identifiers, which PostgreSQL matches case-sensitively, and plain JSON quotes. The
            // literals contain no single quote, which would end them early. The two updates set
            // different columns, so their order does not change the result. "Visualizations" is
            // keyed by numeric strings. Group "11" repeats eight top-level keys with identical
            // values, and group "6" repeats one, so editing one copy does not update the other.
            // Example: a system row holding {} in both columns ends with these two objects, while
            // a non-system row keeps {}.
            migrationBuilder.Sql(@"update ""Themes"" set ""FlatConfigs"" = '{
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
        ""a3a50ef06b7ce68852cd0839"": ""Ось Y"",
        ""a5c7b3f7e70cc96e364fd942"": ""left"",
        ""b0b50335065d458436e865ee"": ""PT Root UI, sans-serif"",
        ""b34bf096ca31373522423c22"": ""rgba(67, 81, 101, 1)"",
        ""b587480a83c13da4deaac708"": true,
        ""b5d182882456df62194aefab"": ""rgba(26, 196, 60, 1)"",
        ""b828ef0225ee3434044de592"": ""rgba(10, 12, 15, 1)"",
        ""ba31facf8fe7d178dcb86ea7"": ""Ось X"",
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
        ""ef4351912bd563734f6793f2"": false,
        ""f2cefb9c864908d4a03ee0e6"": 14,
        ""f30f94cd23617f0dbc6426e3"": ""rgba(242, 247, 248, 1)"",
        ""f3d815149f8aed8cfa069805"": false,
        ""f43bb0c911dc3ea0f50ffce9"": 13,
        ""f49bd094feac5b1527e6efa7"": true,
        ""feb5ecff45c92af0d2049ff9"": 16
    }' where ""IsSystem"" = true;update ""Themes"" set ""Visualizations"" = '{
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
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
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
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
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
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""05ffc57f5d8d2fd69425ac85"": 12,
            ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
            ""360fa6b688bae871280795a7"": false,
            ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
            ""3f2a624eb5787dc780aedc2b"": 12,
            ""44ae2a2c1d06e5c5a9aae55a"": true,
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
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""b03d4347858db93da27abfad"": true,
            ""b29939e850af0b7c1093e08c"": 40,
            ""b6bef442269d6a5095398323"": false,
            ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
            ""cc1d725d10fd30ff0c9bbf24"": 4,
            ""e2c255233371645af4c78e2c"": ""number_auto_mode"",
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
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""388ddd6f23542377eff85f79"": true,
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""579db425086d401bf1e34b91"": false,
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""ae72e28d1d4e6ec1fecce519"": 0,
            ""b2242248d1a56f71c9b56e7d"": false,
            ""bb182833b4d67ddf885cd4c3"": false,
            ""bb88755b86492e924b00e527"": ""rgba(10, 12, 15, 1)"",
            ""c9ed0b794964dbd0dce45fed"": ""rgba(10, 12, 15, 1)"",
            ""ca15a11ed04e97f9ffa1b931"": false,
            ""ce3f95f44ed9102d7a1e6414"": ""rgba(10, 12, 15, 1)"",
            ""d74a43ba4d5166dbce344712"": ""rgba(67, 81, 101, 1)"",
            ""e29035ec92db1f7efc74d40a"": ""rgba(10, 12, 15, 1)"",
            ""e2c255233371645af4c78e2c"": ""number_auto_mode""
        },
        ""9"": {
            ""5d612a4764ae33eaa5fe7665"": ""rgba(247, 248, 250, 1)"",
            ""718e793208d5b57491324654"": false,
            ""99aaeb81a392861271c50a04"": ""rgba(229, 123, 53, 1)"",
            ""e5c54a71c9b952ae255270c5"": ""rgba(87, 162, 255, 1)""
        },
        ""10"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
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
            ""b5d182882456df62194aefab"": ""rgba(26, 196, 60, 1)"",
            ""c53a67abe7c803854eb36939"": ""rgba(10, 12, 15, 1)""
        },
        ""13"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""03bceca5fada4871a16ec92f"": 12,
            ""05ffc57f5d8d2fd69425ac85"": 12,
            ""2fe6e138035fbeb0bf22c413"": true,
            ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
            ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
            ""3f2a624eb5787dc780aedc2b"": 12,
            ""b6bef442269d6a5095398323"": false,
            ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(67, 81, 101, 1)"",
            ""bb5a51ba2394f4885600e34b"": false,
            ""c24022df3cef7bb91071128a"": ""rgba(67, 81, 101, 1)"",
            ""cfca71a945cefc802cefb16c"": false,
            ""e937765e604367e2bdc43316"": false
        },
        ""14"": {
            ""02c29eeca3b89c083e966166"": ""rgba(84, 101, 125, 1)"",
            ""05ffc57f5d8d2fd69425ac85"": 12,
            ""215ffb1f042e6539eb1ee61d"": ""rgba(10, 12, 15, 1)"",
            ""2770ec4039872e783d797a4f"": ""rgba(10, 12, 15, 1)"",
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""2fee44f6d73c89ce958652b4"": 12,
            ""3492e7f97c040b8c9118af44"": ""rgba(67, 81, 101, 1)"",
            ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
            ""3f2a624eb5787dc780aedc2b"": 12,
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""4ddeada1ac1a1050da2c7896"": ""rgba(10, 12, 15, 1)"",
            ""66ecd3fc059054ac64a53ec4"": ""rgba(10, 12, 15, 1)"",
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""a2a56c21544dfb6d98dcf6bd"": ""rgba(230, 99, 90, 1)"",
            ""a58fb41776c98ef24a691c94"": 12,
            ""a8ab8ab1d331349d616f1627"": 12,
            ""afb31657a18d309c555303a4"": ""rgba(10, 12, 15, 1)"",
            ""bb5a51ba2394f4885600e34b"": false,
            ""e2c255233371645af4c78e2c"": ""number_auto_mode"",
            ""f4cd63283d489458ca7b518b"": ""rgba(26, 196, 60, 1)""
        },
        ""17"": {
            ""05c6ac581f19ad9825f24bbb"": ""rgba(28, 100, 217, 1)"",
            ""26a95bf8141e42bdccfbd43c"": 16,
            ""39597c927cbf1ec91c731622"": ""rgba(46, 133, 255, 1)"",
            ""3d0e344a8a612181ea74fbf3"": ""normal"",
            ""48054de0b50b570a66fa4dc1"": ""rgba(87, 162, 255, 1)"",
            ""551232b106e642418c791d09"": 90,
            ""5590cf9b99409eead5f84051"": true,
            ""74b4a9b6fc28b60fb2f68fcf"": 16,
            ""7c92f1cffa24b8c54a4de96a"": ""Введите текст"",
            ""91e01cb148409cae1b1dc4f4"": 16,
            ""9e6597d3d4d07d0738a78627"": 89,
            ""f01b8b66fe8e785bb9fb8cd6"": false,
            ""f89d8632e7851d0ed61a7d01"": ""rgba(255, 255, 255, 1)""
        },
        ""22"": {
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""e2c255233371645af4c78e2c"": ""number_auto_mode""
        },
        ""24"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""40f2cc0dce581357960d32a5"": 12,
            ""43b7234e8132e27e1e234ea1"": ""rgba(130, 147, 171, 0.33)"",
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""56071e3dfe834c0670e9c8bc"": ""rgba(10, 12, 15, 1)"",
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""8d83310a2c36f85228701a13"": false,
            ""b6bef442269d6a5095398323"": false,
            ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
            ""d8fede16ff5678e46e52b181"": 1,
            ""dc7f7b14ab45b26af0a440ee"": 12,
            ""e2c255233371645af4c78e2c"": ""number_auto_mode""
        },
        ""26"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""b6bef442269d6a5095398323"": false
        },
        ""28"": {
            ""360fa6b688bae871280795a7"": false,
            ""3e33568c0c8d49c1d32b8b6c"": ""horizontal"",
            ""6c9cb79e79a2da4c4d33a2c6"": ""center"",
            ""8a83b32d53fe0f374966829e"": 2,
            ""b6bef442269d6a5095398323"": false,
            ""bfee0b5a14f69134f8b69cf2"": 1,
            ""f3ad0d559ffe55a63f346763"": [
                ""rgba(229, 123, 53, 1)"",
                ""rgba(26, 196, 60, 1)"",
                ""rgba(87, 162, 255, 1)""
            ]
        },
        ""29"": {
            ""0f0deddc704e261a1ae9eb1d"": ""rgba(46, 133, 255, 1)"",
            ""15ecc0b34977b75bcec947e9"": ""normal"",
            ""23c23f86abe6643f2b7894d9"": 1,
            ""23f5a64bb4246212cab70ae3"": ""rgba(87, 162, 255, 1)"",
            ""5b7896750eaf3669a45bee5d"": ""rgba(84, 101, 125, 1)"",
            ""5ef1126400be4323d19aba35"": true,
            ""657e3dcee0e86be9f1b7f512"": ""rgba(87, 162, 255, 1)"",
            ""66e677c3304305c89f859a83"": ""rgba(84, 101, 125, 1)"",
            ""6797ac9824dc02da327d9903"": ""rgba(255, 255, 255, 1)"",
            ""8496a699254715b2d2cd0953"": ""rgba(84, 101, 125, 1)"",
            ""8676a3f83825289898c2e2ea"": true,
            ""8930316f8ebc5e1a33634221"": true,
            ""9a24f3ed85b12c41d3f62590"": ""rgba(255, 255, 255, 1)"",
            ""bde8c98341e9e819d5587893"": false,
            ""c3a6b59cf22ab1530796d013"": ""rgba(84, 101, 125, 1)"",
            ""d02ebed4d61e287801828afc"": ""rgba(255, 255, 255, 1)"",
            ""d0668d0fe017a090b6087fba"": false,
            ""d2aedb0dcfeead734e52202d"": ""Input"",
            ""e1df413817980b9e3517d619"": false,
            ""f538be2ded1f7ceff1d70e83"": ""rgba(28, 100, 217, 1)""
        },
        ""30"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""0a0265bf9c1a2dff388de03e"": ""rgba(10, 12, 15, 1)"",
            ""7e105c5ea7ada82fce8d03a9"": true,
            ""b57eeebbdeaa2a8b48f51980"": false,
            ""b6bef442269d6a5095398323"": false,
            ""c7e82d4080d00cad9217d207"": 12,
            ""e3da33f60d723c856155e9f9"": ""rgba(10, 12, 15, 1)"",
            ""e4f1f7b145df4f92042e663d"": 12
        },
        ""31"": {
            ""020e5ffe9db0796fb626fa06"": ""bottom"",
            ""05ffc57f5d8d2fd69425ac85"": 12,
            ""2b8d30de565a53f03c572bac"": ""number_auto_mode"",
            ""3492e7f97c040b8c9118af44"": ""rgba(84, 101, 125, 1)"",
            ""3e36cdfb058f8e5896d9212e"": ""rgba(67, 81, 101, 1)"",
            ""3f2a624eb5787dc780aedc2b"": 12,
            ""44ae2a2c1d06e5c5a9aae55a"": true,
            ""4a700c551405f659a084b762"": ""number_auto_mode"",
            ""67acb10446968b9219fc5b70"": ""number_auto_mode"",
            ""b6bef442269d6a5095398323"": false,
            ""b7c7e8409c6a6fcd9b45dc88"": ""rgba(10, 12, 15, 1)"",
            ""bb5a51ba2394f4885600e34b"": false,
            ""dc7f7b14ab45b26af0a440ee"": 12,
            ""e2c255233371645af4c78e2c"": ""number_auto_mode""
        }
    }' where ""IsSystem"" = true;");
        }
    }
}

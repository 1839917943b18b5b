/*
 * Checks that SessionTagInterceptor puts the request id in a comment line ahead of each query's
 * text.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using Npgsql;
using Xunit;
using ZaldeTec.Database.DbContext.Interceptors;

namespace ZaldeTec.Tests.Database;

public class SessionTagInterceptorTests
{
    [Fact]
    public void Prefixes_the_query_with_the_request_id_in_a_comment()
    {
        using var command = new NpgsqlCommand("select 1");

        // The interceptor only rewrites the command's text, so a bare command with null event data
        // is enough for this test.
        new SessionTagInterceptor("req-42").ReaderExecuting(command, null!, default);

        Assert.Equal("/* Request ID: req-42 */\nselect 1", command.CommandText);
    }

    [Fact]
    public void Drops_asterisks_so_the_id_cannot_close_the_comment()
    {
        using var command = new NpgsqlCommand("select 1");

        new SessionTagInterceptor("a*/ drop table x; /*").ReaderExecuting(command, null!, default);

        Assert.Equal("/* Request ID: a/ drop table x; / */\nselect 1", command.CommandText);
    }
}

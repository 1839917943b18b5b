/*
 * Checks the single-line CEF text that the audit service builds from a security audit record: the
 * header, the escaping of pipes, equals signs, backslashes and newlines, and when the
 * changed-parameters field is added. Record fixes every field except the action and the changed
 * parameters, and Cef renders the result.
 */
using Xunit;
using ZaldeTec.Audit.Services;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Tests.Audit;

public class CefMessageTests
{
    // CEFMessage reads only the record, so the service needs none of its dependencies.
    private static string Cef(SecurityAuditRecord record) => new AuditService(null, null, null, null).CEFMessage(record);

    /// <summary>
    /// Message holds a pipe and a newline, and OperationObjectName holds an equals sign, so every
    /// record built here tests escaping in both the header and the extensions.
    /// </summary>
    private static SecurityAuditRecord Record(SecurityLoggableAction action, string changedParameters) => new()
    {
        Action = action,
        ImportanceLevel = ImportanceLevel.Warn,
        ServerName = "srv",
        ClientAddress = "10.0.0.1",
        OperationSubject = @"dom\admin",
        OperationObject = "User",
        OperationObjectName = "a=b",
        OperationResult = "Success",
        Message = "x|y\nz",
        ChangedParameters = changedParameters,
    };

    [Fact]
    public void A_security_record_becomes_one_escaped_cef_line()
    {
        var cef = Cef(Record(SecurityLoggableAction.UserEdited, "[{\"Name\":\"Email\",\"New\":\"p|q=r\"}]"));

        // The line begins with a month abbreviation, a two-digit day, the time and the server
        // name, and only then the CEF version.
        Assert.Matches(@"^[A-Z][a-z]{2,3} \d{2} \d{2}:\d{2}:\d{2} srv CEF:0\|", cef);
        // In the header a pipe is escaped and the newline becomes a space. In the extensions a
        // backslash is doubled and equals signs and pipes are escaped, while the quotes inside the
        // changed-parameters JSON stay as they are.
        Assert.EndsWith(
            @"CEF:0|EVVIVIO Robotics|ZALDETEC|1.0|UserEdited|x\|y z|1|src=10.0.0.1 suser=dom\\admin" +
            @" cs1Label=Result cs1=Success cs2Label=Object cs2=User cs3Label=ObjectName cs3=a\=b" +
            @" changedParameters=[{""Name"":""Email"",""New"":""p\|q\=r""}]" + Environment.NewLine, cef);
    }

    [Fact]
    public void Changed_parameters_are_left_out_for_actions_that_do_not_carry_them()
    {
        // Login drops the field even when a list is given, and UserEdited drops it when the list
        // is the empty JSON array.
        Assert.DoesNotContain("changedParameters=", Cef(Record(SecurityLoggableAction.Login, "[{\"Name\":\"Email\"}]")));
        Assert.DoesNotContain("changedParameters=", Cef(Record(SecurityLoggableAction.UserEdited, "[]")));
    }
}

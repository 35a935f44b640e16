/*
 * Tests for PrileBexProtocol.Arguments: mfdesk links turn into one quoted mfdeskcompleto argument,
 * with session links renamed to ixranor-session, and no arguments give an empty string. More than
 * one argument, or a link of the wrong shape, throws ArgumentException with a message meant for
 * the user.
 */
using System;
using Xunit;
public class ProtocolTests {
    static string Arguments(params string[] args) { return PrileBexProtocol.Arguments(args); }

    [Fact]
    public void LinksBecomeClientArguments() {
        // 60 'a' plus "09fe" gives a 64-character lowercase hex session id.
        string session=new string('a',60)+"09fe";
        Assert.Equal("\"mfdeskcompleto://ixranor-session/"+session+"\"",Arguments("mfdesk://session/"+session));
        Assert.Equal("\"mfdeskcompleto://connection/new/123456?relay=true\"",Arguments("mfdesk://connection/new/123456?relay=true"));
        Assert.Equal("\"mfdeskcompleto://file-transfer/123456789012\"",Arguments("mfdesk://file-transfer/123456789012"));
        Assert.Equal("",Arguments());
    }

    [Fact]
    public void OtherArgumentsAreRefused() {
        Assert.Equal("Abra a conexão pelo botão da Central IxraNor.",Assert.Throws<ArgumentException>(()=>Arguments("a","b")).Message);
        // An uppercase session id, a five-digit id and a trailing newline are each refused.
        foreach(var link in new[]{"mfdesk://session/"+new string('A',64),"mfdesk://connection/new/12345","mfdesk://file-transfer/123456\n"})
            Assert.Equal("Link PrileBex não reconhecido. Abra a conexão pela Central IxraNor.",Assert.Throws<ArgumentException>(()=>Arguments(link)).Message);
    }
}

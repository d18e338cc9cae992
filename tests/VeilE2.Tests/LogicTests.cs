namespace VeilE2.Tests;

public class LogicTests
{
    [Fact]
    public void Phone_normalizes_international_digits_and_builds_the_chat_url()
    {
        Assert.Equal("4915123456789", Phone.Normalize("+49 (151) 234-567 89"));
        Assert.Equal("4915123456789", Phone.Normalize("0049 151 23456789"));
        Assert.Equal("0151234567", Phone.Normalize("0151234567"));
        Assert.Null(Phone.Normalize("12345"));
        Assert.Null(Phone.Normalize("1234567890123456"));
        Assert.Equal("https://web.whatsapp.com/send?phone=4912345678&text=hi%20%26%20bye", Phone.ChatUrl("4912345678", "hi & bye"));
        Assert.Equal("https://web.whatsapp.com/send?phone=4912345678", Phone.ChatUrl("4912345678"));
    }
}

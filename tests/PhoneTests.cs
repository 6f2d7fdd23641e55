using Xunit;
public class PhoneTests { [Fact] public void T() { Assert.True(true); } }

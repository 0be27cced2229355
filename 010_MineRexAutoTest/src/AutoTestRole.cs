namespace MineRex.AutoTest
{

/// <summary>자동 테스트 역할 (`-autotest host|client`). None = 자동 테스트 없음.</summary>
public enum AutoTestRole
{
    None,
    Host,
    Client,
}
}

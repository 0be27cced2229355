using UnityEngine;

namespace MineRex.Networking
{
    // 게임플레이 기능(체력·도감 등)이 필요로 하는, 정해진 자기 표현의 면.
    //
    // 캐릭터 컨트롤러 본체는 Runtime 어셈블리에 있으므로 Networking 어셈블리가
    // 직접 참조할 수 없다(어셈블리 의존은 Shared -> Networking -> Distribution)
    // 그래서 기능이 요구하는 이 면을 Networking 어셈블리에 둔다.
    //
    // 같은 이유로 시전자·대상은 이 면의 ClientId로만 주고받는다 — 본체를 넘기지 않는다.
    public interface IPlayerAvatar
    {
        int ClientId { get; }
        Vector3 Position { get; }

        /// <summary>
        /// Read-only state that gameplay features query through this interface without referencing
        /// the controller.
        /// </summary>
        int Falls { get; }
        bool IsCrouching { get; }
        bool IsSpectating { get; }

        // 서버 전용. 옮겨지면 위치는 서버가 권위자라 클라이언트는 조종 중이어도 덮어쓰인다.
        void ServerSetSpectating(bool spectating);
        /// <summary>
        /// Server only, like ServerSetSpectating; the server's position overrides a client that is
        /// steering.
        /// </summary>
        void ServerTeleport(Vector3 position, Quaternion rotation);
    }
}

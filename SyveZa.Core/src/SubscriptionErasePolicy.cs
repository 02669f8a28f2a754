/*
 * Pure boolean checks for an erased subscription: one spots the erase while the user stays signed
 * in and is not signing out, the other says whether a disconnect is needed.
 */
namespace SyveZa.Core;

/// 订阅被擦除时该不该立即断开连接。
/// 纯判定，不持状态。
public static class SubscriptionErasePolicy
{
    public const string DisconnectReason = "subscription_gone";

    /// 有过订阅、没有了、还登着、不是正在登出。
    /// 登出时本就会停掉连接再清空账号；不过滤这一项则每次登出都发一次无意义的 disconnect。
    public static bool IsEraseWhileSignedIn(bool hadSubscription,
        bool hasSubscription,
        bool signedIn,
        bool signingOut)
    {
        return hadSubscription && !hasSubscription && signedIn && !signingOut;
    }

    /// 已有一条 disconnect 在飞时不再发一条；否则在已连接、连接中或通道忙时需要断开。
    public static bool NeedsDisconnect(bool disconnectPending, bool connectedOrConnecting, bool laneBusy)
    {
        // A pending disconnect wins, so the result is false even when connected or the lane is
        // busy.
        return !disconnectPending && (connectedOrConnecting || laneBusy);
    }
}

/*
 * Press and Release are paired calls, and IsPhysicalKeyDown reports the state of one virtual-key
 * code.
 */
using System;

namespace RealTimeTranslator.Core.Interfaces;

/// <summary>
/// ゲームへ送る翻訳音声と翻訳テキスト入力を明示操作で送る制御の窓口。
/// </summary>
public interface IGamePushToTalkController : IDisposable
{
    bool IsPhysicalKeyDown(int virtualKey);
    void Press();
    void Release();
}

// Stand-in for the Input System's UnityEngine.InputSystem.Key, written from the game's callers (KeyBindings.cs stores
// keys as their int values and parses their names, so the whole enum is here with the Input System's numbering).
namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,

        LeftWindows = LeftMeta, LeftApple = LeftMeta, LeftCommand = LeftMeta,
        RightWindows = RightMeta, RightApple = RightMeta, RightCommand = RightMeta,
        AltGr = RightAlt,
    }
}

// Stand-in for the outside input framework's interfaces (namespaces Rewired.Interfaces,
// Rewired.Internal): the members the library implements or calls.
using System;

namespace Rewired.Interfaces {
    public interface IInputManagerJoystickPublic {
        int rewiredId { get; }
        int inputManagerId { get; }
        string name { get; }
        long? systemId { get; }
        int unityId { get; }
        Guid instanceGuid { get; }
        Guid persistentGuid { get; }
        Controller.Extension extension { get; }
        void SetVibration(float amount, int motorIndex);
        void StopVibration();
    }

    public interface IInputManagerJoystick : IInputManagerJoystickPublic {
        void Update();
        void FillData(ControllerDataUpdater dataUpdater);
        BridgedController ToBridgedController();
        ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs();
    }

    public interface IInputSource { }
    public interface IUnifiedMouseSource { }
    public interface IUnifiedKeyboardSource { }

    public interface IElementIdentifierTool {
        void Initialize(Internal.GUIText guiText);
        void Start();
        void Update();
        void OnDestroy();
    }
}

namespace Rewired.Internal {
    public class GUIText {
        public string text;
    }
}

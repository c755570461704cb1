/*
 * Holds Inspector-assigned references to a Lua console panel's output text, input history
 * dropdown, input field, and close and clear buttons, and returns each unchanged through its own
 * getter.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LuaConsolePanelScript : MonoBehaviour
{
    public TextMeshProUGUI scrollViewText; // 获取组件
    public Dropdown inputHistoryDropdown; // 获取Dropdown组件
    public InputField inputField;
    public Button closeButton;           //获取关闭按钮
    public Button clearButton;           //获取清屏按钮

    public TextMeshProUGUI GetScrollViewText()
    {
        return scrollViewText;
    }
    public Dropdown GetHistoryDropdown()
    {
        return inputHistoryDropdown;
    }
    public InputField GetInputField()
    {
        return inputField;
    }
    public Button GetCloseButton()
    {
        return closeButton;
    }
    public Button GetClearButton()
    {
        return clearButton;
    }
}

/*
 * Lets worker threads update WinForms controls: each setter checks whether the control needs
 * marshalling, and if so passes itself, wrapped in the matching delegate, to the form's Invoke,
 * which runs it again on the UI thread where the property is set. Invoke is synchronous, so the
 * caller blocks until the UI thread has made the change, and a UI thread that is itself waiting on
 * that worker would deadlock.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace CommUtility.Utils.AppUtils
{
    public class UIDelegateUtil
    {

        /// <summary>
        /// Each delegate has the exact signature of one setter below, so Invoke can call that
        /// setter with the same argument array.
        /// </summary>
        public delegate void ButtonEnableDelegate(Form sender, Button button, bool enable);

        public delegate void GroupBoxEnableDelegate(Form sender, GroupBox group, bool enable);

        public delegate void LabelDelegate(Form sender, Label label, string value);

        public delegate void LinkLabelDelegate(Form sender, LinkLabel label, string value);

        public delegate void ProgressDelegate(Form sender, ProgressBar progress, int count, int allCount);

        public delegate void TextBoxEnableDelegate(Form sender, TextBox textBox, bool enable);

        public delegate void TextBoxValueAppendDelegate(Form sender, TextBox textBox, string value, int maxLines);

        public delegate void TextBoxValueDelegate(Form sender, TextBox textBox, string value);

        //设置进度
        public void SetProgress(Form sender, ProgressBar progress, int count, int allCount)
        {
            // InvokeRequired is true off the control's thread; the call then re-enters SetProgress
            // through Invoke, where this check is false.
            if (progress.InvokeRequired)
            {
                ProgressDelegate e = new ProgressDelegate(SetProgress);
                sender.Invoke(e, new object[] { sender, progress, count, allCount });

            }
            else
            {
                // Integer percentage: 3 of 8 gives 300 / 8 = 37. An allCount of 0 throws
                // DivideByZeroException, and with the default 0 to 100 range a count above
                // allCount makes the assignment throw.
                progress.Value = count * 100 / allCount;
            }
        }

        //设置标签
        public void SetLabel(Form sender, Label label, string value)
        {
            if (label.InvokeRequired)
            {
                LabelDelegate l = new LabelDelegate(SetLabel);
                sender.Invoke(l, new object[] { sender, label, value });
            }
            else
            {
                label.Text = value;
            }
        }

        //设置链接标签
        public void SetLinkLabel(Form sender, LinkLabel label, string value)
        {
            if (label.InvokeRequired)
            {
                LinkLabelDelegate l = new LinkLabelDelegate(SetLinkLabel);
                sender.Invoke(l, new object[] { sender, label, value });
            }
            else
            {
                label.Text = value;
            }
        }

        //设置按钮是否可用
        public void SetButtonEnable(Form sender, Button button, bool enable)
        {
            if (button.InvokeRequired)
            {
                ButtonEnableDelegate l = new ButtonEnableDelegate(SetButtonEnable);
                sender.Invoke(l, new object[] { sender, button, enable });
            }
            else
            {
                button.Enabled = enable;
            }
        }

        //设置文本输入框是否可用
        public void SetTextBoxEnable(Form sender, TextBox textBox, bool enable)
        {
            if (textBox.InvokeRequired)
            {
                TextBoxEnableDelegate l = new TextBoxEnableDelegate(SetTextBoxEnable);
                sender.Invoke(l, new object[] { sender, textBox, enable });
            }
            else
            {
                textBox.Enabled = enable;
            }
        }

        //设置文本输入值
        public void SetTextBoxValue(Form sender, TextBox textBox, string value)
        {
            if (textBox.InvokeRequired)
            {
                TextBoxValueDelegate l = new TextBoxValueDelegate(SetTextBoxValue);
                sender.Invoke(l, new object[] { sender, textBox, value });
            }
            else
            {
                textBox.Text = value;
            }
        }

        //增加文本输入内容
        public void AppendTextBoxValue(Form sender, TextBox textBox, string value, int maxLines)
        {
            if (textBox.InvokeRequired)
            {
                TextBoxValueAppendDelegate l = new TextBoxValueAppendDelegate(AppendTextBoxValue);
                sender.Invoke(l, new object[] { sender, textBox, value, maxLines });
            }
            else
            {//如果超过最大行数，清除第一行
                // Lines.GetUpperBound(0) + 1 is the line count; when it exceeds maxLines, the text
                // up to and including the first CRLF is cut, so only one line is dropped per call.
                if (textBox.Lines.GetUpperBound(0) + 1 > maxLines)
                {
                    textBox.Text = textBox.Text.Substring(textBox.Text.IndexOf("\r\n") + 2);
                }
                // value is appended as is, so the caller supplies any line break.
                textBox.Text += value;
                // Moving the caret to the end and scrolling keeps the newest text in view.
                textBox.Select(textBox.TextLength, 0);
                textBox.ScrollToCaret();
            }
        }

        /// <summary>
        /// Same marshalling as the other setters; disabling the group box also disables the
        /// controls inside it.
        /// </summary>
        public void SetGroupBoxEnable(Form sender, GroupBox group, bool enable)
        {
            if (group.InvokeRequired)
            {
                GroupBoxEnableDelegate l = new GroupBoxEnableDelegate(SetGroupBoxEnable);
                sender.Invoke(l, new object[] { sender, group, enable });
            }
            else
            {
                group.Enabled = enable;
            }
        }
    }
}

using System;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm : Form
{
    private sealed class AnimAppender
    {
        public MainForm Form;
        public Anim Other;
        /// <summary>
        /// Appends the keys of Other after the end of the current animation, shifting each one by the
        /// current length. With a length of 120, a key at frame 10 lands on frame 130.
        /// </summary>
        public void OnClick(object sender, System.EventArgs e)
        {
            // Playback is stopped before the key list changes under it.
            Form.AnimStop();
            Form.Touch();
            int offset = Form.curAnim.Length;
            AnimKey copy;
            foreach (AnimKey key in Other.Keys)
            {
                copy = key.Clone();
                copy.Frame = key.Frame + offset;
                // Keys whose pose does not fit the scene are dropped, but the length below still
                // grows by the full length of Other.
                if (AnimUtil.Fits(Form.scene, copy.P)) Form.curAnim.Keys.Add(copy);
            }
            Form.curAnim.Length = offset + Other.Length;
            // The sort keeps the list in frame order even when the keys in Other are not.
            Form.curAnim.Keys.Sort((x, y) => x.Frame.CompareTo(y.Frame));
            // Cached thumbnails show the old key set, so they are cleared before the refresh.
            if (Form.animStrip != null) Form.animStrip.ClearThumbs();
            Form.AnimRefreshUi();
        }

        private static int CompareFrames(AnimKey x, AnimKey y)
        {
            return x.Frame.CompareTo(y.Frame);
        }
    }

    private sealed class PresetApplier
    {
        public string Preset;
        public MainForm Form;

        public void OnClick(object sender, System.EventArgs e)
        {
            Form.ApplyPreset(Preset);
        }
    }

    private sealed class PoseApplier
    {
        public PoseSnap Pose;
        public MainForm Form;

        public void OnClick(object sender, System.EventArgs e)
        {
            Form.ApplyPose(Pose);
        }
    }

    private sealed class PoseDeleter
    {
        public PoseSnap Pose;
        public MainForm Form;

        public void OnClick(object sender, System.EventArgs e)
        {
            Form.Touch();
            Form.scene.Poses.Remove(Pose);
        }
    }

    private sealed class SmoothLevelSetter
    {
        public int Level;
        public MainForm Form;

        public void OnClick(object sender, System.EventArgs e)
        {
            Form.view.SetSmooth(Level);
            // A smoothing change counts as an edit, so the title and the button are refreshed with
            // the dirty state.
            Form.dirty = true;
            Form.UpdateTitle();
            Form.UpdateSmoothBtn();
        }
    }

    private sealed class AnimNameMatch
    {
        public Anim Anim;

        public bool Matches(Anim x)
        {
            return x.Name == Anim.Name;
        }
    }

    private sealed class ImportedAnimNameMatch
    {
        public Anim Imported;

        public bool Matches(Anim x)
        {
            return x.Name == Imported.Name;
        }
    }

    private sealed class PoseNameMatch
    {
        public string[] Tokens;

        public bool Matches(PoseSnap x)
        {
            // Compares against the second entry of Tokens, so Tokens must hold at least two entries.
            return x.Name == Tokens[1];
        }
    }

    private sealed class DirtyingAction
    {
        public MainForm Form;
        public System.Action Action;

        public void OnClick(object sender, System.EventArgs e)
        {
            // The action runs first. If it throws, the document is not marked dirty.
            Action();
            Form.dirty = true;
            Form.UpdateTitle();
        }
    }

    private sealed class RigTabShower
    {
        public int Tab;
        public MainForm Form;

        public void OnClick(object sender, System.EventArgs e)
        {
            Form.ShowRigTab(Tab);
        }
    }
}

using System;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public partial class MainForm : Form
{
    private sealed partial class dm
    {
        public MainForm agb;
        public Anim oo;
        /// <summary>
        /// Appends the keys of oo after the end of the current animation, shifting each one by the
        /// current length. With a length of 120, a key at frame 10 lands on frame 130.
        /// </summary>
        public void agd(object sender, System.EventArgs e)
        {
            // Playback is stopped before the key list changes under it.
            agb.AnimStop();
            agb.Touch();
            int offset = agb.curAnim.Length;
            AnimKey copy;
            foreach (AnimKey key in oo.Keys)
            {
                copy = key.Clone();
                copy.Frame = key.Frame + offset;
                // Keys whose pose does not fit the scene are dropped, but the length below still
                // grows by the full length of oo.
                if (AnimUtil.Fits(agb.scene, copy.P)) agb.curAnim.Keys.Add(copy);
            }
            agb.curAnim.Length = offset + oo.Length;
            // The sort keeps the list in frame order even when the keys in oo are not.
            agb.curAnim.Keys.Sort(new System.Comparison<AnimKey>((AnimKey x, AnimKey y) => x.Frame.CompareTo(y.Frame)));
            // Cached thumbnails show the old key set, so they are cleared before the refresh.
            if (agb.animStrip != null) agb.animStrip.ClearThumbs();
            agb.AnimRefreshUi();
        }

        private static int age(AnimKey x, AnimKey y)
        {
            return x.Frame.CompareTo(y.Frame);
        }
    }

    private sealed class dn
    {
        public string nm;
        public MainForm agf;
        public dn()
        {
        }

        public void agg(object sender, System.EventArgs e)
        {
            agf.ApplyPreset(nm);
        }
    }

    private sealed class dq
    {
        public PoseSnap pp;
        public MainForm agh;
        public dq()
        {
        }

        public void agi(object sender, System.EventArgs e)
        {
            agh.ApplyPose(pp);
        }
    }

    private sealed class dr
    {
        public PoseSnap pp;
        public MainForm agj;
        public dr()
        {
        }

        public void agk(object sender, System.EventArgs e)
        {
            agj.Touch();
            agj.scene.Poses.Remove(pp);
        }
    }

    private sealed class ds
    {
        public int lv;
        public MainForm agl;
        public ds()
        {
        }

        public void agm(object sender, System.EventArgs e)
        {
            agl.view.SetSmooth(lv);
            // A smoothing change counts as an edit, so the title and the button are refreshed with
            // the dirty state.
            agl.dirty = true;
            agl.UpdateTitle();
            agl.UpdateSmoothBtn();
        }
    }

    private sealed class du
    {
        public Anim a;
        public du()
        {
        }

        public bool agn(Anim x)
        {
            return x.Name == a.Name;
        }
    }

    private sealed class dv
    {
        public Anim a;
        public dv()
        {
        }

        public bool ago(Anim x)
        {
            return x.Name == a.Name;
        }
    }

    private sealed class dx
    {
        public string[] t;
        public dx()
        {
        }

        public bool agp(PoseSnap x)
        {
            // Compares against the second entry of t, so t must hold at least two entries.
            return x.Name == t[1];
        }
    }

    private sealed class dy
    {
        public MainForm agq;
        public System.Action a;
        public dy()
        {
        }

        public void agr(object sender, System.EventArgs e)
        {
            // The action runs first. If it throws, the document is not marked dirty.
            a();
            agq.dirty = true;
            agq.UpdateTitle();
        }
    }

    private sealed class dz
    {
        public int k;
        public MainForm ags;
        public dz()
        {
        }

        public void agt(object sender, System.EventArgs e)
        {
            ags.ShowRigTab(k);
        }
    }
}

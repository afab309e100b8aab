/*
 * Holds a rolling list of chat messages, capped at three by Refresh, in a binding and raises
 * OnChat after each new one; Init copies No into Pos, so No must be set first.
 */
using System.Collections.Generic;
using Velleza;
using Yuzbir.Model;

namespace Yuzbir.Table
{
  public class ChatBubble : UISprite, IBindingContext
  {
    public System.Action<Sprite2D> OnChat, OnClear;

    public Binding ChatMessages = new Binding(),
                   Pos         = new Binding(),
                   AvatarId    = new Binding();
    
    public bool Dismiss;
    public int No { get; set; }

    public override void Init()
    {
      base.Init();

      Pos.Value = No;
    }

    public void Clear()
    {
      OnClear?.Invoke(this);
    }

    public void Refresh(string msg, long avatarId)
    {
      // A dismissed bubble starts a fresh list instead of appending to the old one.
      var messages = !Dismiss ? ChatMessages.Value as List<string> ?? new List<string>() : new List<string>();
      Dismiss = false;

      if (messages.Count == 3)
      {
        messages.RemoveAt(0);
      }
      
      messages.Add(msg);

      AvatarId.Value = avatarId;
      ChatMessages.Value = messages;
      OnChat?.Invoke(this);
    }
  }
}

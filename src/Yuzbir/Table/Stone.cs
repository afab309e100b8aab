/*
 * Defines a tile sprite that animates toward a target, and a drag behaviour that moves held tiles
 * with the pointer. Stone's MoveTo methods store the target in CheckPoint along with a start
 * position, a start time and a duration. UpdateBehaviours interpolates each frame until the
 * duration passes, then snaps to the target and runs EffectWhenArrived. On the rack (SRC_ISTAKA),
 * Order, TempOrder and Anim are slot indices that are turned into coordinates from StoneLayer's
 * rows. StoneDragBehaviour shifts every stone in the layer's DraggingStones list by the pointer
 * delta, widens a still hold into a whole run of rack stones, and highlights playground rows while
 * a single stone is over the playground.
 */
using System;
using System.Collections.Generic;
using Calrario.Model;
using Velleza;

namespace Yuzbir.Table
{
  #region Stone

  public class Stone : TextureSprite
  {
    private readonly YuzbirTableModel _model;

    /// <summary>
    /// Source values are compared by order: the Source setter and UpdateBehaviours test with &lt;
    /// and &gt;, so the relative order of these constants matters.
    /// </summary>
    public const int SRC_THROW = 0,
                     SRC_PICKPLAYER = 3,
                     SRC_BOARD = 4,
                     SRC_ISTAKA = 5,
                     SRC_BOARD_INACTIVE = 6,
                     SRC_BOARD_GOSTERGE = 7,
                     SRC_UI = 8,
                     SRC_PLAYGROUND_TEMP_ISTAKA = 10,
                     WIDTH = 92,
                     HEIGHT = 126;

    public bool InPlayground, RemoveWhenArrive;
    public Action EffectWhenArrived;
    public bool Turned { get; internal set; }

    private Image _usefulTexture;
    private readonly Label _face = new Label { Face = "DejaVu", Size = 60, X = WIDTH / 2, Y = HEIGHT / 2 - 10, Interactive = false };
    /// <summary>
    /// Index 0 is used for backs; a face uses _no / 13, so 0–12 take index 0, 13–25 index 1, 39–51
    /// index 3, and the joker 52 index 4.
    /// </summary>
    private static readonly uint[] Colours = { 0xFFE0A000, 0xFF1565C0, 0xFF212121, 0xFFC62828, 0xFF2E7D32 };
    public bool Dragging, ForceUI;

    public bool DoubleClickable => !Dragging && !Moving;

    private float _duration;
    private float _startTime;
    private Point2D _startPosition;
    internal Point2D CheckPoint = new Point2D();
    private bool _useEasing = true;
    private readonly Func<float, float> _easing = Ease.CubicBezier(.4f, .87f, .33f, 1.02f);
    private int _order = -1;
    /// <summary>
    /// int.MaxValue stands for no group id; the Source setter puts it back whenever the stone
    /// leaves the rack.
    /// </summary>
    private int _perId = int.MaxValue;
    private int _tempOrder = -1;
    private int _anim = -1;
    private int _no = -1;
    private int _source;
    /// <summary>
    /// True while the sprite is 10 or more units from CheckPoint on either axis, which also blocks
    /// DoubleClickable mid-flight.
    /// </summary>
    public bool Moving => Math.Abs(Y - CheckPoint.y) >= 10 || Math.Abs(X - CheckPoint.x) >= 10;
    private bool _useful;

    public Point2D Pos
    {
      get { return new Point2D { x = X, y = Y }; }
    }

    public Stone()
    {
      _model = GlobalModel.tableModel as YuzbirTableModel;
      // Without the tile art the face is plain: Draw fills the tile and this label shows the number.
      AddChild(_face);

      if (_usefulTexture == null)
      {
        _usefulTexture = new Image { Src = "ico-useful", X = 46, Y = 90, Alpha = 0 };
        AddChild(_usefulTexture);
      }

      Interactive = true;
    }

    public bool NoAnim { get; set; }

    public int Source
    {
      get { return _source; }
      set
      {
        _source = value;
        // Sources 0, 3, 4, 6 and 7 use the board scale; the rack, UI and temporary rack draw at
        // full size.
        Scale = (_source < SRC_ISTAKA || _source == SRC_BOARD_GOSTERGE || _source == SRC_BOARD_INACTIVE) ? StoneLayer.BoardStoneScale : 1;
        _perId = _source != SRC_ISTAKA ? int.MaxValue : _perId;
        // A source below SRC_BOARD clears _useful itself, not only the marker, so moving to a
        // board source later does not bring it back.
        Useful = _source >= SRC_BOARD && _useful;
      }
    }

    public int Order
    {
      get { return _order; }
      set
      {
        // Ignored off the rack; on the rack it also feeds TempOrder, which has its own guard, and
        // resets the animation slot.
        if (Source == SRC_ISTAKA)
        {
          _order = value;
          TempOrder = value;
          _anim = Order;
        }
      }
    }

    public int PerId
    {
      get { return _perId; }
      set
      {
        if (Source == SRC_ISTAKA)
        {
          _perId = value;
        }
      }
    }

    public int TempOrder
    {
      get { return _tempOrder; }
      set
      {
        // While the model reports stones opened this turn, writes are dropped and the earlier
        // temporary slot is kept.
        if (!_model.DidIOpenedStonesThisTurn)
          _tempOrder = value;
      }
    }

    public int Anim
    {
      get { return _anim; }
      set
      {
        if (Source == SRC_ISTAKA && _anim != value)
        {
          _anim = value;
        }
      }
    }

    public bool Useful
    {
      get { return _useful; }
      set
      {
        _useful = value;
        // The marker shows only if the model's IsAssisted flag is on at the moment of assignment.
        _usefulTexture.Alpha = (_useful && _model.IsAssisted) ? 1 : 0;
      }
    }

    public int No
    {
      get { return _no; }
      set
      {
        if (_no != value)
        {
          _no = value;
          // Turned stones and number 53 both use art s53; other numbers are mapped through
          // GetStoneId. Assigning the same number again changes nothing.
          int id = Turned ? 53 : (value != 53 ? _model.GetStoneId(value) : 53);
          Src = $"s{id}";
          ShowFace();
        }
      }
    }

    public override float GetNaturalWidth()
    {
      return WIDTH;
    }

    public override float GetNaturalHeight()
    {
      return HEIGHT;
    }

    public void ResetPosition()
    {
      _anim = Order;
      MoveToOrder();
    }

    public void TurnStone()
    {
      Turned = !Turned;
      // Picks art the same way as No, so turning twice shows the stone's own id again.
      int id = No != 53 ? _model.GetStoneId(No) : 53;
      Src = Turned ? "s53" : $"s{id}";
      ShowFace();
    }

    /// <summary>
    /// The plain face: the number in its colour, J for the joker, nothing on a turned stone.
    /// </summary>
    private void ShowFace()
    {
      // Numbers outside 0–52, such as 53, get no text; e.g. _no 17 shows 5 (17 % 13 + 1) in colour
      // index 1.
      bool back = Turned || _no < 0 || _no > 52;
      _face.Text = back ? "" : _no == 52 ? "J" : (_no % 13 + 1).ToString();
      _face.Color = Colours[back ? 0 : _no / 13];
    }

    public override void Draw()
    {
      // Missing tile art draws a plain tile: light, green when marked useful, dark when turned.
      if (Texture == null)
      {
        Render2D.setBlendMode(BlendMode);
        Render2D.fillRect(0, 0, WIDTH, HEIGHT, Turned || _no == 53 ? 0xFF5D4037 : _usefulTexture.Alpha > 0 ? 0xFFC8E6C9 : 0xFFF4EBD0, 1);
      }
      base.Draw();
    }

    /// <summary>
    /// Duration is 0.9 × distance, clamped to 250..(850 − decreaseArriveTime): a 300-unit move gets
    /// 270, a 100-unit move 250. A positive delay pushes _startTime ahead, and UpdateBehaviours
    /// waits for it. Targets within one unit snap at once.
    /// </summary>
    public void MoveTo(float x, float y, int delay = 0, int decreaseArriveTime = 0)
    {
      CheckPoint.x = x;
      CheckPoint.y = y;
      float px = X - x;
      float py = Y - y;

      if (Mathf.Abs(px) <= 1 && Mathf.Abs(py) <= 1)
      {
        X = x;
        Y = y;
        return;
      }

      _startPosition = new Point2D(X, Y);
      _startTime = Platform.GameTime + delay;
      _duration = Mathf.Clamp((float)Math.Sqrt(px * px + py * py) * .9f, 250, 850 - decreaseArriveTime);
    }

    /// <summary>
    /// Turns easing off for this move; InvokeArriveActions turns it back on at arrival, so later
    /// moves ease again.
    /// </summary>
    public void MoveTo(float x, float y, int duration)
    {
      CheckPoint.x = x;
      CheckPoint.y = y;
      float px = X - x;
      float py = Y - y;

      if (Mathf.Abs(px) <= 1 && Mathf.Abs(py) <= 1)
      {
        X = x;
        Y = y;
        return;
      }

      _useEasing = false;
      _startPosition = new Point2D(X, Y);
      _startTime = Platform.GameTime;
      _duration = duration;
    }

    public void MoveToX(float x)
    {
      // x is the absolute target, for the checkpoint, the snap test and the distance alike.
      CheckPoint.x = x;
      float px = X - x;

      if (Mathf.Abs(px) <= 1)
      {
        X = x;
        return;
      }

      _startPosition = new Point2D(X, Y);
      _startTime = Platform.GameTime;
      // A fixed, linear 150 duration; the Y interpolation still runs toward CheckPoint.y.
      _duration = 150;
      _useEasing = false;
    }

    public void MoveToOrder(bool noAnim = false, float marginX = 0, float marginY = 0)
    {
      if (Source != SRC_ISTAKA)
      {
        return;
      }

      // Column = Order % StonesPerRow, spaced WIDTH + StonesGap from row 0's x, so every row
      // shares one left edge; row = Order / StonesPerRow picks the y. E.g. if StonesPerRow were
      // 15, Order 17 would be row 1, column 2.
      float tx = StoneLayer.ISTAKA_ROWS[0].x + (Order % StoneLayer.StonesPerRow) * (WIDTH + StoneLayer.StonesGap) - marginX;
      float ty = StoneLayer.ISTAKA_ROWS[Order / StoneLayer.StonesPerRow].y - marginY;

      if (noAnim)
      {
        // Sets position and checkpoint together so Moving reads false immediately.
        X = CheckPoint.x = tx;
        Y = CheckPoint.y = ty;
        return;
      }

      MoveTo(tx, ty, 0, 0);
    }

    public void MoveToTempOrder(bool noAnim = false, float marginX = 0, float marginY = 0)
    {
      if (Source != SRC_ISTAKA)
      {
        return;
      }

      // Commits the temporary slot to Order and Anim through the fields, so the Order setter does
      // not rewrite TempOrder.
      _order = _anim = TempOrder;

      float tx = StoneLayer.ISTAKA_ROWS[0].x + (TempOrder % StoneLayer.StonesPerRow) * (WIDTH + StoneLayer.StonesGap) - marginX;
      float ty = StoneLayer.ISTAKA_ROWS[TempOrder / StoneLayer.StonesPerRow].y - marginY;

      if (noAnim)
      {
        X = CheckPoint.x = tx;
        Y = CheckPoint.y = ty;
        return;
      }

      MoveTo(tx, ty, 0, 0);
    }

    public void MoveToAnim()
    {
      if (Source != SRC_ISTAKA)
      {
        return;
      }

      // Same slot mapping as MoveToOrder, using Anim and no margins.
      float tx = StoneLayer.ISTAKA_ROWS[0].x + (Anim % StoneLayer.StonesPerRow) * (WIDTH + StoneLayer.StonesGap);
      float ty = StoneLayer.ISTAKA_ROWS[Anim / StoneLayer.StonesPerRow].y;

      MoveTo(tx, ty, 0, 0);
    }

    private void InvokeArriveActions()
    {
      // The callback is cleared after it runs, so each one fires at most once per arrival.
      EffectWhenArrived?.Invoke();
      EffectWhenArrived = null;
      _useEasing = true;
    }

    public override void UpdateBehaviours(float time, bool isParentVisible)
    {
      base.UpdateBehaviours(time, isParentVisible && Visible);

      float timeDiff = time - _startTime;
      // Checked before the start-position guard, so a flagged temporary rack stone is removed once
      // the duration has passed even when no move is pending.
      if (Source == SRC_PLAYGROUND_TEMP_ISTAKA && RemoveWhenArrive && timeDiff >= _duration)
      {
        InvokeArriveActions();
        RemoveSelf();
        return;
      }

      // UI stones, stones with no move pending, and moves whose delayed start has not come yet are
      // left alone.
      if (ForceUI || Source == SRC_UI || _startPosition == null || time < _startTime)
      {
        return;
      }

      if (timeDiff >= _duration)
      {
        // Clearing _startPosition makes later frames skip; the stone lands exactly on CheckPoint,
        // and sources above SRC_PICKPLAYER drop their lift scale.
        _startPosition = null;
        X = CheckPoint.x;
        Y = CheckPoint.y;
        if (Source > SRC_PICKPLAYER)
          AnimScale = 0;

        if (RemoveWhenArrive)
          RemoveSelf();

        // Runs after RemoveSelf, so it fires for removed stones too.
        InvokeArriveActions();

        return;
      }

      float tx = CheckPoint.x - _startPosition.x;
      float ty = CheckPoint.y - _startPosition.y;

      float perc = timeDiff / _duration;
      // perc runs from 0 to 1; timeDiff is reused as the eased progress factor applied to the
      // offset.
      timeDiff = _useEasing ? _easing(perc) : Ease.linear(perc);

      X = _startPosition.x + (timeDiff * tx);
      Y = _startPosition.y + (timeDiff * ty);

      if (!Dragging && Source > SRC_ISTAKA && Source != SRC_PLAYGROUND_TEMP_ISTAKA && !NoAnim && !InPlayground)
      {
        // Lift effect: AnimScale rises to 0.2 at halfway and falls back, e.g. perc 0.25 gives 0.1.
        AnimScale = (perc < .5f ? perc * .4f : (1 - perc) * .4f);
      }
      else if (Source == SRC_PLAYGROUND_TEMP_ISTAKA && !InPlayground)
      {
        // A temporary rack stone heading into the playground shrinks, reaching −0.6 at the end.
        AnimScale =  -1 * perc * .6f;
      }
    }
  }

  public class StoneDragBehaviour : Behaviour
  {
    private bool _canMultiSelect;
    private bool _isMulti;
    private bool _stoneInPlayground;

    private float _startX;
    private float _startY;
    private float _firstStartX;
    private float _firstStartY;

    private int _clickIndex;

    private StoneLayer _layer;
    private Playground _playground;
    private YuzbirTableModel _model;
    private Stone[] _stones;

    /// <summary>
    /// Pop played on each grouped stone: the scale offset starts at 0.2 and settles to 0 by 600
    /// with an elastic ease.
    /// </summary>
    private readonly Animation _anim = new Animation()
        .AnimScale()
        .Key2(0, .2f, .2f)
        .Key1(600, 0, Ease.elasticOut)
        .End();

    public void Refresh()
    {
      // The group scan below treats this array as indexed by rack slot, with null as an empty
      // slot.
      _stones = _layer.CollectAnimatedHand(null);
    }

    private float GetScaledPointerX
    {
      // Divided by the layer scale; MoveStone further divides deltas by the stage scale factor.
      get { return Stage2D.I.pointerX / _layer.ScaleX; }
    }

    private float GetScaledPointerY
    {
      get { return Stage2D.I.pointerY / _layer.ScaleY; }
    }

    public override void Init()
    {
      base.Init();

      _canMultiSelect = true;
      _layer = Parent as StoneLayer;

      // Seeding the start with the current pointer means the first Update moves nothing until the
      // pointer moves.
      _startX = GetScaledPointerX;
      _startY = GetScaledPointerY;

      var scene = Scene2D.currentScene as TableScene;
      if (scene != null)
      {
        _playground = scene.Playground;
        _model = scene.TableModel;
      }

      Refresh();
    }

    public override bool Update(float time)
    {
      var curX = GetScaledPointerX;
      var curY = GetScaledPointerY;

      // DraggingStones must hold at least one stone; entry 0 is treated as the held stone.
      var current = _layer.DraggingStones[0];
      _layer.BringToTop(current);
      current.Dragging = true;

      // Zero is read as not yet recorded.
      if (_firstStartX == 0 || _firstStartY == 0)
      {
        _firstStartX = curX;
        _firstStartY = curY;
      }

      if (curX != _startX || curY != _startY)
      {
        MoveStone(curX, curY);
      }

      // Grouping triggers only if the pointer has stayed within 12 units of its first position
      // until time passes 250; any larger move disables grouping for the rest of the drag.
      if (_canMultiSelect && !_isMulti && time > 250)
      {
        int heldIndex = 0;
        if (Math.Abs(curX - _firstStartX) < 12 && Math.Abs(curY - _firstStartY) < 12)
        {
          int line = current.Anim / StoneLayer.StonesPerRow;
          // Walks left from the held slot to the first gap or the row start, then adds stones
          // rightward until the next gap. E.g. stones in slots 3–6, slot 2 empty, held slot 5: i
          // stops at 2 and j adds 3, 4, 5, 6.
          for (int i = current.Anim; i >= StoneLayer.StonesPerRow * line; i--)
          {
            if (i == current.Anim && _stones[i] == null)
              break;

            if (_stones[i] != null && i != StoneLayer.StonesPerRow * line)
              continue;

            for (int j = i; j < StoneLayer.StonesPerRow * (line + 1); j++)
            {
              var stone = _stones[j];
              if (j == i && stone == null)
                continue;

              if (stone == null)
                break;

              if (current == stone)
              {
                // Count − 1, read before current is removed, is the index current gets when it is
                // re-added in run order.
                heldIndex = _layer.DraggingStones.Count - 1;
                _layer.DraggingStones.Remove(current);
              }

              AddToDraggingStones(stone);
            }
            break;
          }

          _canMultiSelect = false;
          // A lone stone ends grouping here; a group is lined up on the held stone's Y, each stone
          // offset by (i − heldIndex) × (WIDTH + StonesGap), e.g. i 0 with heldIndex 2 sits two
          // slots left.
          if (!_isMulti) return true;

          for (int i = 0; i < _layer.DraggingStones.Count; ++i)
          {
            var stone = _layer.DraggingStones[i];
            stone.Y = current.Y;
            stone.X = _layer.DraggingStones[heldIndex].X + ((i - heldIndex) * (Stone.WIDTH + StoneLayer.StonesGap));
            _anim.Play(stone);
          }

          _clickIndex = heldIndex;
        }
        else
        {
          _canMultiSelect = false;
        }
      }

      // Playground feedback only on the player's turn and only for sources above SRC_PICKPLAYER.
      if (_model.isMyTurn && current.Source > Stone.SRC_PICKPLAYER)
      {
        if (_isMulti)
        {
          _layer.CheckIfPerInPlayground(_clickIndex);
        }
        else if (_model.DidIOpened || _model.DidIOpenedStonesThisTurn)
        {
          if (_layer.CheckIfStoneInPlayground(current))
          {
            current.Scale = .5f;
            _model.StoneInPlayground = _stoneInPlayground = true;

            var p = _layer.ToCoordinateSystem(_playground, current.X, current.Y).clone();

            // Integer bands: x past 13 cell widths adds 13, and each of the two wider thresholds
            // adds 13 more; y / 50 adds the row within the band. E.g. x inside the first 13 cells
            // and y 120 give row 2.
            int row = (int)p.x / (13 * (SmallStone.WIDTH + _playground.WidthSpaceBetweenCells)) * 13 +
                      (int)p.x / (27 * (SmallStone.WIDTH + _playground.WidthSpaceBetweenCells) + _playground.SerialPageSpacer + _playground.DoubleSpacer) * 13 +
                      (int)p.x / (29 * (SmallStone.WIDTH + _playground.WidthSpaceBetweenCells) + _playground.SerialPageSpacer + _playground.DoubleSpacer) * 13 +
                      (int)p.y / 50;

            // Highlights are redrawn only when the row changes, and the useful highlight updates
            // only when the dragged number changes.
            if (row != _layer.LastHighlightedRow)
            {
              if (_layer.LastHighlightedRow != -1)
                _playground.RemoveHighlightedRow();
              _playground.LastHighlightedRow = _layer.LastHighlightedRow = row;
              _playground.HighlightRow(_layer.LastHighlightedRow);

              if (current.No != _layer.DraggingStoneNo)
              {
                _layer.DraggingStoneNo = current.No;
                _playground.HighlightUseful(_layer.DraggingStoneNo, true);
              }
              return true;
            }
          }
          else if (_stoneInPlayground)
          {
            // Leaving the playground restores full scale and resets the row and number trackers to
            // −1, so re-entering highlights again.
            _layer.DraggingStones[0].Scale = 1;
            _model.StoneInPlayground = _stoneInPlayground = false;

            _playground.RemoveHighlightedRow();
            _playground.HighlightUseful(_layer.DraggingStoneNo, false);
            _playground.LastHighlightedRow = _layer.DraggingStoneNo = _layer.LastHighlightedRow = -1;
            return true;
          }
        }
      }

      return true;
    }

    private void AddToDraggingStones(Stone current)
    {
      current.Dragging = true;
      _layer.DraggingStones.Add(current);
      _layer.BringToTop(current);
      // Any second entry turns the drag into a group drag.
      if (_layer.DraggingStones.Count > 1)
      {
        _isMulti = true;
      }
    }

    private void MoveStone(float x, float y)
    {
      float px = (x - _startX) / Stage2D.I.scaleFactor;
      float py = (y - _startY) / Stage2D.I.scaleFactor;

      for (int i = 0; i < _layer.DraggingStones.Count; i++)
      {
        var stone = _layer.DraggingStones[i];

        stone.X += px;
        stone.Y += py;
        // Moving to its own position snaps the stone and pins CheckPoint there, so Moving stays
        // false and no arrival snap pulls it back.
        stone.MoveTo(stone.X, stone.Y, 0, 0);
      }

      _startX = x;
      _startY = y;
    }
  }

  #endregion
}

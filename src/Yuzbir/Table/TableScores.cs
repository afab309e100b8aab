/*
 * Score panel for a table: Init creates the list binding that renders one row per score, and Setup
 * copies the score list, its count, the totals and four seat summaries from the table model into
 * bindings, so Setup must follow Init.
 */
using System;
using System.Collections.Generic;
using Velleza;

namespace Yuzbir.Table
{
    public class TableScores : UISprite, IBindingContext
    {
        /// <summary>
        /// Static readonly, so the table model is read and cast once, on first use of this class,
        /// and reused afterwards.
        /// </summary>
        private readonly static YuzbirTableModel _tableModel = (YuzbirTableModel)Calrario.Model.GlobalModel.tableModel;
        public Binding TotalScores = new();
        public Binding Seats = new();
        public Binding ScoresCount = new();
        public Sprite2D ScoresContainer;
        public ListBinding Scores;
        public override void Init()
        {
            base.Init();
            Scores = new ListBinding(Array.Empty<string>())
            {
                Container = ScoresContainer,
                XmlPath = "layout/table/scores.row.xml"
            };
        }
        public void Setup()
        {
            Scores.Value = _tableModel.ScoreList;
            ScoresCount.Value = _tableModel.ScoreList.Count;
            TotalScores.Value = _tableModel.TotalScores;
            List<Dynamic> list = new();
            string name = Locale.get("tableSceneBotName");
            for (int i = 0; i < 4; i++)
            {
                // Seats with id -1 get a localized bot name, a fixed avatar and zero money; others
                // copy name, avatar and money from the seat. Exactly four seats are read.
                if (_tableModel.seats[i].ToInt("id") == -1)
                {
                    list.Add(new Dynamic
                    {
                        ["nick"] = name,
                        ["avatar"] = 50,
                        ["money"] = 0,
                    });
                }
                else
                {
                    list.Add(new Dynamic
                    {
                        ["nick"] = _tableModel.seats[i].ToString("name"),
                        ["avatar"] = _tableModel.seats[i].ToString("avatar"),
                        ["money"] = _tableModel.seats[i].ToLong("money")
                    });
                }
            }
            Seats.Value = list;
        }
    }
}

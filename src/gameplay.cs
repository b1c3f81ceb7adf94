namespace DDR
{
    // Imports
	using System;
	using System.Drawing;

    /*
     * Game play: the step data feed, the key check and the play screen.
     *
     * A step file holds the song's name in bytes 1-30, the scroll time (10 ms units) in bytes 31-32 and
     * the length of an extra header in byte 98. From byte 99 + that length come 4-byte records:
     *   a 2-byte time (big endian) in 10 ms units from the start of the song,
     *   a type: 0 a tap arrow, 2 the head of a freeze arrow ("nagaoshi"), 3 the end of a freeze arrow, 1 the end of the chart,
     *   a byte whose low 4 bits are the lane 1-4 (left, down, up, right), for the end of a freeze arrow
     *   its lane + 4 (so that StartMusic does not count it as an arrow), and whose bits 4-5 are the lowest
     *   difficulty that has it.
     *
     * A slot of asi[200, 10]: 0 the arrow's number (its place in the recorded play), 1 its time in ms,
     * 2 its lane 0-3 (8 an empty slot), 3 1 for a freeze arrow, 4 the time of the freeze arrow's end,
     * 5 1 once the arrow is graded, 6 the freeze arrow's status (0 waiting, 1 held, 2 ng),
     * 7 the number of the freeze arrow's end.
     */
    public partial class GameEngine
    {
		/*
		 *	StepdataProc()
		 *
		 *	Drops the arrows that have passed, an unhit one as a miss, and puts the step records
		 *	that come within the scroll time into free slots.
		 */
		private void StepdataProc()
		{
            int i;
            if (currentIndex == 0) nIdx = 0;
            for (i = 0; i < 200; i++)
            {
                if (asi[i, 2] == 8) continue;
                if (asi[i, 5] == 0 && currentTime - asi[i, 1] > deleteTime)
                {
                    if (bIsReplayingGame) RecordedPlayCheck(asi[i, 0], 4);
                    Popn_SetHyouka(i, 4);
                }
                if (asi[i, 2] != 8 && currentTime - (asi[i, 3] == 1 ? asi[i, 4] : asi[i, 1]) > deleteTime && ddr_nagaoshiStatus[asi[i, 2], 1] != i) asi[i, 2] = 8;
            }

            while (stepFlg)
            {
                int nPtr = nAsiRawDataPtr + currentIndex * 4;
                int nTime = AsiTime(nPtr);
                int nType = asiRawData[nPtr + 2] & 0xff;
                if (nTime - currentTime > delayTime) break;
                currentIndex++;
                if (nType == 1)
                {
                    // End of the chart
                    stepFlg = false;
                    endTime = CurrentTimeMillis();
                    break;
                }
                int d = asiRawData[nPtr + 3] & 0xff;
                int nLane = (d & 15) - 1;
                if (nType == 3 || nLane < 0 || nLane > 3 || ((d >> 4) & 3) > gameLevel) continue;
                for (i = 0; i < 200 && asi[i, 2] != 8; i++) { }
                if (i == 200) continue;
                asi[i, 0] = nIdx++;
                asi[i, 1] = nTime;
                asi[i, 2] = nLane;
                asi[i, 3] = nType == 2 ? 1 : 0;
                asi[i, 5] = 0;
                asi[i, 6] = 0;
                if (nType == 2)
                {
                    // The freeze arrow ends at the next end record of its lane
                    int nEnd = nPtr + 4;
                    while ((asiRawData[nEnd + 2] & 0xff) != 1 && ((asiRawData[nEnd + 2] & 0xff) != 3 || (asiRawData[nEnd + 3] & 15) != nLane + 5)) nEnd += 4;
                    asi[i, 4] = AsiTime(nEnd);
                    asi[i, 7] = nIdx++;
                }
            }
		}

		/*
		 *	AsiTime()
		 *
		 *	The time in ms of the step record at nPtr.
		 */
		private int AsiTime(int nPtr)
		{
            return ((asiRawData[nPtr] & 0xff) << 8 | (asiRawData[nPtr + 1] & 0xff)) * 10;
		}

		/*
		 *	KeyCheck()
		 *
		 *	Grades the arrow of each lane pressed, holds and ends the freeze arrows and, after a pause,
		 *	gives the recorded grades back to their arrows until the player has the keys again.
		 */
		private void KeyCheck()
		{
            for (int nLane = 0; nLane < 4; nLane++)
            {
                bool bPressed = CheckGameKeys(nLane);
                if (bIsReplayingGame)
                {
                    for (int i = 0; i < 200; i++)
                    {
                        if (asi[i, 2] != nLane || asi[i, 5] != 0 || asi[i, 1] > currentTime) continue;
                        for (int h = 0; h < 4; h++) if (RecordedPlayCheck(asi[i, 0], h)) { Popn_SetHyouka(i, h); break; }
                    }
                    if (ddr_nagaoshiStatus[nLane, 1] >= 0) ddr_nagaoshiStatus[nLane, 0] = currentTime;
                }
                else if (bPressed)
                {
                    ddr_nagaoshiStatus[nLane, 0] = currentTime;
                    if (ddr_nagaoshiStatus[nLane, 1] < 0)
                    {
                        FindArrow(nLane);
                        if (targetArrow >= 0 && asi[targetArrow, 5] == 0)
                        {
                            // perfect, great, good or boo by the time difference
                            Popn_SetHyouka(targetArrow, minTime < 100 ? 0 : minTime < 200 ? 1 : minTime < 300 ? 2 : 3);
                        }
                    }
                }

                int nHeld = ddr_nagaoshiStatus[nLane, 1];
                if (nHeld < 0) continue;
                if (currentTime >= asi[nHeld, 4])
                {
                    // Held to its end
                    if (!bIsReplayingGame || RecordedPlayCheck(asi[nHeld, 7], 5)) Popn_SetHyouka(nHeld, 5);
                    else
                    {
                        RecordedPlayCheck(asi[nHeld, 7], 6);
                        Popn_SetHyouka(nHeld, 6);
                    }
                }
                // Let go early: the phone repeats a held key after about half a second
                else if (currentTime - ddr_nagaoshiStatus[nLane, 0] > 700) Popn_SetHyouka(nHeld, 6);
            }
            if (bIsReplayingGame && nCurPlaybackEntry >= nFinishedPlaybackEntry) bIsReplayingGame = false;
		}

		/*
		 *	Popn_SetHyouka()
		 *
		 *	Gives an arrow its grade (0 perfect, 1 great, 2 good, 3 boo, 4 miss, 5 ok, 6 ng): counts it,
		 *	moves the combo, the score and the gauge, shows its text and records it.
		 */
		private void Popn_SetHyouka(int nArrow, int hyouka)
		{
            int nLane = asi[nArrow, 2];
            nPopn_rsCou[hyouka]++;
            if (!bIsReplayingGame) RecordedPlayIn(hyouka < 5 ? asi[nArrow, 0] : asi[nArrow, 7], hyouka);
            if (hyouka < 3)
            {
                nPopn_cbCnt++;
                if (nPopn_cbCnt > nPopn_cbCntMax) nPopn_cbCntMax = nPopn_cbCnt;
                bPopn_cbChg = true;
            }
            else if (hyouka < 5)
            {
                nPopn_cbCnt = 0;
                bPopn_cbChg = true;
            }
            if (hyouka < 3 || hyouka == 5) Popn_Add_Point(hyouka, nPopn_cbCnt);
            if (hyouka == 0 || hyouka == 5) Popn_IncMeter(2);
            else if (hyouka == 1) Popn_IncMeter(1);
            else if (hyouka == 4 || hyouka == 6) Popn_DecMeter(1);
            nPopn_chrCounter = 8;
            nPopn_chrCounter2 = hyouka;

            if (hyouka == 4)
            {
                bPopn_vibratorOn = true;
                nPopn_vibratorOnTime = CurrentTimeMillis();
            }
            if (hyouka < 5) asi[nArrow, 5] = 1;
            else
            {
                // The freeze arrow's end: release the lane
                ddr_nagaoshiStatus[nLane, 1] = -1;
                ddr_nagaoshiStatus[nLane, 2] = 1;
            }
            if (asi[nArrow, 3] == 0 || hyouka == 5) asi[nArrow, 2] = 8;
            else if (hyouka < 3)
            {
                // A freeze arrow hit: hold it
                asi[nArrow, 6] = 1;
                ddr_nagaoshiStatus[nLane, 0] = currentTime;
                ddr_nagaoshiStatus[nLane, 1] = nArrow;
                ddr_nagaoshiStatus[nLane, 2] = 0;
            }
            else asi[nArrow, 6] = 2;
		}

		/*
		 *	MyDrawGame()
		 *
		 *	Draws the play screen: the background (whole, or where the last frame drew), the arrow holder,
		 *	the arrows, the power bar, combo, score, the judgement text and the replay countdown.
		 */
		private void MyDrawGame(GameGraphics g)
		{
            if (bRedrawAll)
            {
                g.DrawImage(gameBackground, 0, 0);
                if (nPopn_ptChg == 0) nPopn_ptChg = 1;
            }
            else
            {
                for (int i = 0; i < nDrawCachePosition; i++)
                    DrawSubImage(g, (Bitmap)gameBackground, nDrawCache[i, 0], nDrawCache[i, 1], nDrawCache[i, 0], nDrawCache[i, 1], nDrawCache[i, 2], nDrawCache[i, 3], true);
            }
            nDrawCachePosition = 0;

            // Arrow holder and arrows, inside the play area
            CacheArea(g, 10 + GlobalConstants.ARROWXPOS, 40, 163, 176);
            DrawArowHolderAnimations(g);
            g.GetGraphics().Clip = regclip;
            for (int i = 0; i < 200; i++)
            {
                if (asi[i, 2] == 8) continue;
                int y1 = 43 + (((asi[i, 1] - currentTime) * asiSpd) >> 16);
                if (asi[i, 3] == 1)
                {
                    int y2 = 43 + (((asi[i, 4] - currentTime) * asiSpd) >> 16);
                    if (asi[i, 6] == 1) y1 = 43;
                    DDR_DrawNagaoshiArrow(g, asi[i, 2], y1, y2, asi[i, 6]);
                }
                else DDR_DrawArrow(g, asi[i, 2], y1, GetAnimCounter() == 3 ? 3 : 0);
            }
            g.GetGraphics().Clip = reg;

            // Power bar
            if (bPopn_mtChg)
            {
                nPopn_mtVal[0] = 48 * nPopn_mtVal[1] / 24;
                bPopn_mtChg = false;
            }
            CacheArea(g, 13, 22, 147, 11);
            MyDrawPowerBar(g, nPopn_mtVal[0] * 3);

            DrawComboText(g);
            DrawScore(g);

            // Judgement text
            if (nPopn_chrCounter > 0)
            {
                int h = nPopn_chrCounter2;
                bitmapFont.GetCachedStringDimensions(FileManager.szString[13 + h], nBitmapSizes);
                CacheArea(g, GlobalConstants.IM_HITRESULT[h, 0] - nBitmapSizes[0] / 2, GlobalConstants.IM_HITRESULT[h, 1], nBitmapSizes[0], nBitmapSizes[1]);
                Color textColor = Color.FromArgb(GlobalConstants.IM_HITRESULT[h, 2], GlobalConstants.IM_HITRESULT[h, 3], GlobalConstants.IM_HITRESULT[h, 4]);
                bitmapFont.DrawStringBitmap(g, FileManager.szString[13 + h], GlobalConstants.IM_HITRESULT[h, 0], GlobalConstants.IM_HITRESULT[h, 1], textColor, textColor, Color.FromArgb(GlobalConstants.IM_HITRESULT[h, 5], GlobalConstants.IM_HITRESULT[h, 6], GlobalConstants.IM_HITRESULT[h, 7]), 1, GlobalConstants.TOP | GlobalConstants.HCENTER);
                nPopn_chrCounter--;
            }

            if (bIsReplayingGame) DrawRestartGame(g);
		}
    }
}

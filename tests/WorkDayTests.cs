namespace MonitorAgentDemo;

public class WorkDayTests
{
    private static DateTime At(int day, int hour, int minute, int second = 0) => new(2026, 12, day, hour, minute, second);

    [Fact]
    public void MomentBelongsToTheWorkingDayItHappenedIn()
    {
        Assert.Equal("2026-12-04", WorkDay.Key(At(5, 3, 30), 240));
        Assert.Equal(At(4, 4, 0), WorkDay.StartOf(At(5, 3, 30), 240));
        Assert.Equal(At(5, 4, 0), WorkDay.NextStart(At(5, 3, 30), 240));
        Assert.Equal("2026-12-05", WorkDay.Key(At(5, 4, 0), 240));
    }

    [Fact]
    public void DayStartIsClampedToTheCalendarDay()
    {
        Assert.Equal(At(5, 0, 0), WorkDay.StartOf(At(5, 0, 2), -5));
        Assert.Equal(At(5, 23, 59), WorkDay.StartOf(At(5, 23, 59, 30), 1440));
    }

    [Fact]
    public void StretchSplitsAtTheBoundaryOnlyWhenTrackedThroughout()
    {
        var boundary = At(5, 4, 0);
        var now = At(5, 9, 0);
        Assert.Equal((At(5, 3, 57), now), WorkDay.SplitAtBoundary(boundary, now, At(5, 3, 57)));
        Assert.Equal((boundary, boundary), WorkDay.SplitAtBoundary(boundary, now, At(5, 3, 58)));
        Assert.Equal((boundary, boundary), WorkDay.SplitAtBoundary(boundary, now, null));
    }

    [Fact]
    public void GapCountsOnlyInsideTheSession()
    {
        Assert.Equal(600, WorkDay.GapInside(At(5, 9, 20), At(5, 9, 0), At(5, 9, 30)));
        Assert.Equal(1800, WorkDay.GapInside(At(5, 8, 0), At(5, 9, 0), At(5, 9, 30)));
        Assert.Equal(0, WorkDay.GapInside(At(5, 9, 20), At(5, 9, 0), At(5, 8, 0)));
    }
}

# The program's main script, run by Program.Main in an in-process PowerShell runspace. The first
# argument names the command; each command drives the ZeroHook.DpcBench classes and prints their
# results as plain text.
switch ($args[0]) {
    'latency' {
        $seconds = 10
        if ($args.Count -gt 1) { $seconds = [int]$args[1] }
        [ZeroHook.DpcBench.ZhDpcTimer]::Start($seconds)
        [ZeroHook.DpcBench.ZhDpcTimer]::Join()
        $result = [ZeroHook.DpcBench.ZhDpcTimer]::LastResult
        if ($null -eq $result) { Write-Error 'Latency test could not run.'; return }
        $result | Format-List | Out-String -Width 200
    }
    'counters' {
        $seconds = 1
        if ($args.Count -gt 1) { $seconds = [double]$args[1] }
        $earlier = New-Object ZeroHook.DpcBench.ZhDpcSnap
        $later = New-Object ZeroHook.DpcBench.ZhDpcSnap
        try {
            $earlier.Take()
            Start-Sleep -Seconds $seconds
            $later.Take()
            $rows = [ZeroHook.DpcBench.ZhDpcSnap]::Diff($earlier, $later)
        }
        finally { $earlier.Dispose(); $later.Dispose() }
        if ($rows.Count -eq 0) { Write-Error 'No CPU counters could be read.'; return }
        $rows | Format-Table Cpu, DpcPct, IrqPct, IrqPerSec, DpcPerSec, SwitchesPerSec | Out-String -Width 200
    }
    'etl' {
        $result = [ZeroHook.DpcBench.ZhEtlDpcParser]::Parse($args[1])
        if (-not $result.Ok) { Write-Error $result.Error; return }
        $result | Format-List SpanSeconds, KernelImages, TotalEvents | Out-String -Width 200
        $result.TopDpc + $result.TopIsr | Format-List | Out-String -Width 200
        'Worst spikes:'
        $result.WorstSpikes | Format-Table | Out-String -Width 200
        'Highest event:'
        $result.HighestEvent | Format-Table | Out-String -Width 200
    }
    default { Write-Error 'Usage: ZeroHook latency [seconds] | counters [seconds] | etl <trace.etl>' }
}
